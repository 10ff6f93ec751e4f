using System;
using Xunit;

namespace RallaVan.Tests
{
    [Collection("app")]
    public sealed class SessionTests
    {
        readonly Harness app;
        public SessionTests(Harness app) { this.app = app; }

        [Fact]
        public void SignInGreetsByNameAndSurvivesARestart()
        {
            Assert.Null(app.Login("ana@rallavan.example", "rallavan"));
            Assert.True(Session.IsLoggedIn);
            Assert.Equal("Ana Puig", Session.DisplayName);
            Assert.Equal("AP", Session.Initials);
            Assert.Equal("RallaVan Demo S.L.", Session.Field("empresa"));
            app.Ui(() => Session.Restore());
            Assert.Equal("ana@rallavan.example", Session.User);
            Assert.NotNull(Session.Token);
        }
    }
}
