/*
 * Exercises the support desk from end to end: tickets created through SupportDesk or through the
 * window's wizard, read back from the stub's stored copy, answered by an agent, replied to,
 * resolved and rated, plus the rating rules on their own. Form runs a desk call on the UI thread
 * and waits for its task, and Stored fetches the stub's raw ticket, so each step compares the
 * client's view with what the server kept. Open wraps Form for tests that just need a ticket id.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using Xunit;

namespace RallaVan.Tests
{
    [Collection("app")]
    public sealed class SupportDeskTests
    {
        readonly Harness app;

        public SupportDeskTests(Harness app)
        {
            this.app = app;
            // Set in the constructor because xUnit builds a new instance for each test; other
            // classes may have turned telemetry back on.
            Telemetry.Disabled = true;
            SupportDesk.Preview = false;
        }

        // One of the views' forms, awaited on the UI thread: null or the error to show.
        string Form(Func<Task<string>> form)
        {
            // The task is started on the UI thread; Until polls from the test thread, and Result
            // is read only once the task has completed, so reading it never blocks.
            var task = app.Ui(form);
            app.Until(() => task.IsCompleted);
            return task.Result;
        }

        // The ticket as the stand-in stores it.
        Dictionary<string, object> Stored(int id)
        {
            // Walks every ticket the stub holds; null when no id matches.
            foreach (Dictionary<string, object> t in (object[])app.Stub("GET", "soporte/_stub/tickets")["tickets"])
                if ((int)t["id"] == id) return t;
            return null;
        }

        int Open(string subject)
        {
            // Category 1 with no attachment; the new ticket is taken to be the last one in
            // Tickets.
            Assert.Null(Form(() => SupportDesk.Create(1, subject, "No puedo entrar", null)));
            return app.Ui(() => SupportDesk.Tickets.Last().Id);
        }

        [Fact]
        public void ATicketGoesFromCreationToRating()
        {
            app.Login("ana@rallavan.example", "rallavan");
            var device = new SupportDesk.Attachment { Device = "Windows 11 24H2 · RallaVan 1.0" };
            // Category 0 is stored as punches, and the attachment's device string goes with the
            // ticket, as the stored copy shows below.
            Assert.Null(Form(() => SupportDesk.Create(0, "Falta un fichaje", "Ayer no fiché la salida", device)));
            var mine = app.Ui(() => SupportDesk.Tickets.Last());
            Assert.Equal("Falta un fichaje", mine.Subject);
            Assert.Equal(SupportDesk.Status.Waiting, mine.Status);
            var stored = Stored(mine.Id);
            Assert.Equal("punches", stored["category"]);
            // The ticket carries the UI language that was current when it was created.
            Assert.Equal(app.Ui(() => L10n.Code), stored["lang"]);
            Assert.Equal(device.Device, stored["device"]);

            // The agent answers; a reload shows it as the agent's message.
            app.Stub("POST", "soporte/_stub/tickets/" + mine.Id + "/reply", "{\"agent\":\"Pau\",\"body\":\"Ya está corregido\"}");
            app.Ui(() => SupportDesk.LoadNow());
            var answered = app.Ui(() => SupportDesk.Get(mine.Id));
            Assert.Equal(SupportDesk.Status.Answered, answered.Status);
            Assert.True(answered.Messages.Last().Agent);
            Assert.Equal("Pau", answered.Messages.Last().Name);
            Assert.Equal("Ya está corregido", answered.Messages.Last().Text);

            Assert.Null(Form(() => SupportDesk.Reply(mine.Id, "Gracias")));
            Assert.Equal("Gracias", ((Dictionary<string, object>)((object[])Stored(mine.Id)["messages"]).Last())["body"]);

            // Resolving stores the status cerrado and makes the ticket rateable; after Rate,
            // CanRate turns false and Rating holds the score.
            Assert.Null(Form(() => SupportDesk.Resolve(mine.Id)));
            Assert.Equal("cerrado", Stored(mine.Id)["status"]);
            Assert.True(app.Ui(() => SupportDesk.Get(mine.Id).CanRate));

            Assert.Null(Form(() => SupportDesk.Rate(mine.Id, 4, "Rápido")));
            Assert.Equal(4, ((Dictionary<string, object>)Stored(mine.Id)["rating"])["score"]);
            var rated = app.Ui(() => SupportDesk.Get(mine.Id));
            Assert.Equal(4, rated.Rating);
            Assert.False(rated.CanRate);

            // Without the variable or the setting, the token goes to the default address over HTTPS.
            Environment.SetEnvironmentVariable("RALLAVAN_SOPORTE_API", null);
            try { Assert.StartsWith("https://", SupportApi.Base); }
            finally { Environment.SetEnvironmentVariable("RALLAVAN_SOPORTE_API", app.Base + "soporte/"); }
        }

        // Through the window: Help's row, a category, subject and message, Next, then Send.
        [Fact]
        public void TheWizardSendsOneTicketAVisitAndHelpCountsTheOpenOnes()
        {
            app.Login("prova@rallavan.example", "prova");
            app.Press(app.Field("helpButton"));
            app.Press(Harness.Get(app.Row("helpCards", "support"), "Button"));
            // Category 0, then subject and message, then Next moves the wizard to its send step.
            app.Press(((Array)app.Field("categoryButtons")).GetValue(0));
            app.Ui(() =>
            {
                ((TextBox)app.Field("subjectBox")).Text = "Doble clic";
                ((TextBox)app.Field("messageBox")).Text = "Un solo caso";
            });
            app.Press(app.Field("nextStepButton"));
            // A double click: the second send starts before the first is answered.
            var send = (Action)Harness.Get(app.Field("sendTicketButton"), "Click");
            app.Ui(() => { send(); send(); });
            // The panel field turns to Ticket once a send succeeds; Single then proves the second
            // click added no ticket.
            app.Until(() => app.Field("panel").ToString() == "Ticket");
            app.Ui(() => SupportDesk.LoadNow());
            Assert.Single((object[])app.Stub("GET", "soporte/_stub/tickets")["tickets"],
                t => (string)((Dictionary<string, object>)t)["subject"] == "Doble clic");

            // Back to Help and in again: a fresh wizard.
            app.Press(app.Field("ticketBack"));
            app.Press(app.Field("supportBack"));
            app.Press(Harness.Get(app.Row("helpCards", "support"), "Button"));
            // Reopening from Help must give a fresh wizard: step 0 and an empty subject.
            Assert.Equal(0, app.Field("wizStep"));
            Assert.Equal("", app.Ui(() => ((TextBox)app.Field("subjectBox")).Text));

            // Help opened before the desk ever was: its row comes to count the open case.
            app.Logout();
            app.Ui(() => SupportDesk.All());     // signed out, the desk forgets the account
            app.Login("prova@rallavan.example", "prova");
            app.Press(app.Field("helpButton"));
            // Each poll runs the clock's Tick by hand and stops once OpenTicketsText returns text,
            // meaning the Help row has counted the open ticket.
            app.Until(() =>
            {
                Harness.Call(app.Clock, "Tick", false);
                return Harness.Call(typeof(ClockForm), "OpenTicketsText") != null;
            });
        }

        [Fact]
        public void TicketsStayWithTheirAccount()
        {
            app.Login("ana@rallavan.example", "rallavan");
            // Creates a ticket under one account, then signs in as another; the reloaded list must
            // not hold that id.
            int anas = Open("Cambio de correo");

            app.Login("jon@rallavan.example", "rallavan");
            app.Ui(() => SupportDesk.LoadNow());
            Assert.True(app.Ui(() => SupportDesk.Loaded));
            Assert.DoesNotContain(app.Ui(() => SupportDesk.All()), t => t.Id == anas);

            // Signed out: nothing shown and no call started.
            app.Logout();
            // Refresh while signed out must leave busy false, that is, start no request, and leave
            // both the list and Error empty.
            Assert.False(app.Ui(() =>
            {
                SupportDesk.Refresh();
                return (bool)Harness.Get(typeof(SupportDesk), "busy");
            }));
            Assert.Empty(app.Ui(() => SupportDesk.All()));
            Assert.Null(app.Ui(() => SupportDesk.Error));
        }

        [Fact]
        public void RatingIsWantedByTarget()
        {
            // Default rules are enabled; target ambos wants a rating either way, bot only when the
            // argument is true, agente only when it is false.
            Assert.True(new SupportDesk.RatingRules { Target = "ambos" }.Wanted(false));
            Assert.False(new SupportDesk.RatingRules { Enabled = false, Target = "ambos" }.Wanted(false));
            var bot = new SupportDesk.RatingRules { Target = "bot" };
            Assert.True(bot.Wanted(true));
            Assert.False(bot.Wanted(false));
            var agent = new SupportDesk.RatingRules { Target = "agente" };
            Assert.True(agent.Wanted(false));
            Assert.False(agent.Wanted(true));
        }

        [Fact]
        public void OnlyLowScoresNeedAComment()
        {
            var low = new SupportDesk.RatingRules { CommentMode = "obligatorio_bajo", CommentBelow = 3 };
            // With obligatorio_bajo and a threshold of 3, score 2 needs a comment and 3 doesn't,
            // so the bound is strict; with opcional no score needs one.
            Assert.True(low.CommentRequired(2));
            Assert.False(low.CommentRequired(3));
            Assert.False(new SupportDesk.RatingRules { CommentMode = "opcional", CommentBelow = 3 }.CommentRequired(1));

            // SubmitInvalid is true only when a comment is required and the text is blank;
            // whitespace counts as blank, and a null comment passes for a score of 4.
            Assert.True(low.SubmitInvalid(2, "  "));
            Assert.False(low.SubmitInvalid(2, "Tardó dos días"));
            Assert.False(low.SubmitInvalid(4, null));
        }

        [Fact]
        public void ARefusedRatingReturnsTheServiceError()
        {
            app.Login("jon@rallavan.example", "rallavan");
            int id = Open("La app no abre");
            // Closing on the stub's side and reloading makes the ticket rateable without going
            // through Resolve.
            app.Stub("POST", "soporte/_stub/tickets/" + id + "/close");
            app.Ui(() => SupportDesk.LoadNow());
            Assert.True(app.Ui(() => SupportDesk.Get(id).CanRate));

            // Below the threshold without a comment: the stand-in refuses it.
            Assert.Equal("Explica el motivo de una puntuación baja", Form(() => SupportDesk.Rate(id, 2, " ")));
            // The service's refusal text comes back both as Rate's result and in
            // SupportDesk.Error, and the stored ticket stays unrated and still rateable.
            Assert.Equal("Explica el motivo de una puntuación baja", app.Ui(() => SupportDesk.Error));
            Assert.Null(Stored(id)["rating"]);
            Assert.True(app.Ui(() => SupportDesk.Get(id).CanRate));
        }
    }
}
