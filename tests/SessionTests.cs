/*
 * Covers the account lifecycle against the stub API: sign-in with its display name and initials,
 * the refusal messages, sign-out keeping the last user, punching in and out, and a token revoked
 * mid-session. It then checks how Fichajes gives each day of a month its kind from the loaded
 * punch records, today's live state included. Every test signs in or out for itself because
 * Session and Fichajes are static and shared across the collection.
 */
using System;
using System.Collections.Generic;
using Xunit;

namespace RallaVan.Tests
{
    // Sign-in, sign-out, punching and the day kinds, through Session, Fichajes and Api against the stand-in.
    [Collection("app")]
    public sealed class SessionTests
    {
        readonly Harness app;
        public SessionTests(Harness app) { this.app = app; }

        [Fact]
        public void SignInGreetsByNameAndSurvivesARestart()
        {
            // Login returns null on success and the localized error text otherwise, as the refusal
            // test relies on.
            Assert.Null(app.Login("ana@rallavan.example", "rallavan"));
            Assert.Equal("Ana Puig", Session.DisplayName);
            Assert.Equal("AP", Session.Initials);
            // Restore re-reads the persisted session, as a restart would, and must bring back the
            // same user.
            app.Ui(() => Session.Restore());
            Assert.True(Session.IsLoggedIn);
            Assert.Equal("ana@rallavan.example", Session.User);
        }

        [Fact]
        public void SignInRefusalsSayWhy()
        {
            app.Logout();
            Assert.Equal(L10n.T("login.failed"), app.Login("ana@rallavan.example", "wrong"));
            // With the user box emptied, submitting through the form itself must set loginError to
            // the login.missing text.
            app.Ui(() =>
            {
                ((System.Windows.Forms.TextBox)Harness.Get(app.Clock, "userBox")).Text = "";
                Harness.Call(app.Clock, "SubmitLoginAsync");
            });
            Assert.Equal(L10n.T("login.missing"), Harness.Get(app.Clock, "loginError"));
            string stub = Environment.GetEnvironmentVariable("RALLAVAN_API");
            // Pointing RALLAVAN_API at a closed port turns sign-in into the network error; the
            // finally restores the stub address so later tests still reach it.
            Environment.SetEnvironmentVariable("RALLAVAN_API", "http://127.0.0.1:9/");  // nothing listens there
            try { Assert.Equal(L10n.T("net.error"), app.Login("ana@rallavan.example", "rallavan")); }
            finally { Environment.SetEnvironmentVariable("RALLAVAN_API", stub); }
            Assert.False(Session.IsLoggedIn);
        }

        [Fact]
        public void SignOutReturnsToTheLoginWithTheLastUser()
        {
            app.Login("jon@rallavan.example", "rallavan");
            app.Logout();
            Assert.False(Session.IsLoggedIn);
            Assert.Equal("jon@rallavan.example", Session.LastUser);
            Assert.Null(Fichajes.WorkingSince);
        }

        [Fact]
        public void PunchInThenOutIsRecordedAndFollowed()
        {
            app.Login("jon@rallavan.example", "rallavan");
            // Two rounds, one punch in and one punch out, in whichever order the current state
            // calls for; each must flip IsWorking and be dated today.
            for (int i = 0; i < 2; i++)
            {
                bool wasWorking = Fichajes.IsWorking;
                var punch = app.Ui(() => Fichajes.RegisterAsync("test"));
                app.Until(() => punch.IsCompleted);
                Assert.Equal(DateTime.Today, punch.Result.Date);
                Assert.NotEqual(wasWorking, Fichajes.IsWorking);
                // Reads today's records back from the stub; the last one lacks an s field exactly
                // while the user is working.
                var days = app.Stub("GET", "_stub/punches?email=jon@rallavan.example")["days"] as Dictionary<string, object>;
                var today = Api.List(days, DateTime.Today.ToString("yyyy-MM-dd"));
                Assert.Equal(Fichajes.IsWorking, Api.Str(today[today.Count - 1], "s") == null);
            }
        }

        [Fact]
        public void ATokenTheServerNoLongerAcceptsEndsTheSession()
        {
            app.Login("jon@rallavan.example", "rallavan");
            // Revokes the token on the stub's side; the next punch must then fault and the client
            // must drop the session.
            app.Stub("POST", "_stub/revoke", "email=jon%40rallavan.example");
            var punch = app.Ui(() => Fichajes.RegisterAsync("test"));
            app.Until(() => punch.IsCompleted);
            Assert.True(punch.IsFaulted);
            Assert.False(Session.IsLoggedIn);
        }

        // prova's March 2025: 3rd 8 h, 4th 4 h, 5th an entry with no exit, nothing else.
        [Fact]
        public void EachDayGetsItsKind()
        {
            // Days is zero-based: index 2 is the third day, 3 the fourth, 4 the fifth, 5 the
            // sixth, a weekday with nothing recorded, and 7 the eighth.
            app.Login("prova@rallavan.example", "prova");
            // Both months are loaded before GetMonth reads either of them.
            app.Ui(() => { Fichajes.Load(2025, 3); Fichajes.Load(2025, 1); });
            MonthData march = Fichajes.GetMonth(2025, 3);
            Assert.Equal(DayKind.Complete, march.Days[2].Kind);
            Assert.Equal(DayKind.Partial, march.Days[3].Kind);
            Assert.Equal(DayKind.Incident, march.Days[4].Kind);
            Assert.Equal(DayKind.Missing, march.Days[5].Kind);
            Assert.Equal(DayKind.Weekend, march.Days[7].Kind);
            Assert.Equal(DayKind.Holiday, Fichajes.GetMonth(2025, 1).Days[0].Kind);
            DateTime today = DateTime.Today, next = today.AddMonths(1);
            // The month after today is read without loading; its first day must already be Future.
            Assert.Equal(DayKind.Future, Fichajes.GetMonth(next.Year, next.Month).Days[0].Kind);
            app.Ui(() => Fichajes.Load(today.Year, today.Month));
            bool weekend = today.DayOfWeek == DayOfWeek.Saturday || today.DayOfWeek == DayOfWeek.Sunday;
            // Index is the day minus one, e.g. day 15 reads Days[14]; today with no record is
            // Pending on a weekday, while a weekend day stays Weekend.
            Assert.Equal(weekend ? DayKind.Weekend : DayKind.Pending, Fichajes.GetMonth(today.Year, today.Month).Days[today.Day - 1].Kind);
            // LoadFor with one avui entry holding an e of 00:00 and no s turns today into Working.
            app.Ui(() => Fichajes.LoadFor(new Dictionary<string, object> { { "avui", new object[] { new Dictionary<string, object> { { "e", "00:00" } } } } }));
            Assert.Equal(DayKind.Working, Fichajes.GetMonth(today.Year, today.Month).Days[today.Day - 1].Kind);
        }
    }
}
