/*
 * Drives the clock window's settings, theme, autostart and profile rows and checks both what
 * changes on screen and what is stored: the language code and a button's label, the palette mode
 * and its saved value, the registry Run value, and the profile strings returned after sign-in.
 * Each test reads controls from the running window by field name through the shared Harness and
 * acts on them on the UI thread.
 */
using System;
using System.Linq;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;

namespace RallaVan.Tests
{
    // The panels' rows and the settings menus, through ClockForm's and SettingsMenu's own controls.
    [Collection("app")]
    public sealed class PanelTests
    {
        /// <summary>
        /// Shared through the xUnit collection named app, so these tests run one after another with
        /// the other classes over the same static state.
        /// </summary>
        readonly Harness app;
        public PanelTests(Harness app) { this.app = app; }

        [Fact]
        public void ALanguageChosenInTheMenuRelabelsTheWindowAndIsKept()
        {
            var menu = (SettingsMenu)app.Field("settingsMenu");
            // Index 1 of the language strip is the item whose code is ca; the asserts after it
            // follow that choice into L10n, the details button's label and the stored settings.
            app.Ui(() => ((ToolStripMenuItem)menu.LanguageStrip.Items[1]).PerformClick());
            Assert.Equal("ca", L10n.Code);
            Assert.Equal("Detalls", Harness.Get(app.Field("detailsButton"), "Text"));
            Assert.Equal("ca", AppSettings.Read(AppSettings.LanguageValue));
            // Update re-syncs the menu's check marks and captions from the current language, which
            // the next two asserts read.
            app.Ui(() => menu.Update());
            Assert.True(menu.LanguageItem.MenuItems[1].Checked);
            Assert.Equal("Idioma", menu.LanguageItem.Text);
            app.Ui(() => menu.LanguageItem.MenuItems[2].PerformClick());
            Assert.Equal("eu", L10n.Code);
            // Puts the language back to es so tests that follow don't inherit eu.
            app.Ui(() => L10n.Set("es"));
        }

        [Fact]
        public void AThemeSegmentSetsAndKeepsTheMode()
        {
            var segments = (Array)app.Field("themeButtons");
            // Index 2 selects Dark and index 0 selects System; choosing System removes the stored
            // theme value rather than writing one.
            app.Press(segments.GetValue(2));
            Assert.Equal(ThemeMode.Dark, Palette.Mode);
            Assert.Same(Palette.Dark, Palette.Current);
            Assert.Equal("dark", AppSettings.Read(AppSettings.ThemeValue));
            app.Press(segments.GetValue(0));
            Assert.Equal(ThemeMode.System, Palette.Mode);
            Assert.Null(AppSettings.Read(AppSettings.ThemeValue));
        }

        [Fact]
        public void TheAutostartRowWritesAndRemovesTheRunValue()
        {
            object row = app.Row("settingsCards", "tray.autostart");
            Func<object> run = () =>
            {
                using (var key = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run"))
                    return key == null ? null : key.GetValue("RallaVan");
            };
            // The row is pressed twice, so autostart ends as it began whatever it was before; the
            // Run value's presence and the row's Toggle must follow each press.
            bool before = Autostart.IsEnabled();
            app.Press(Harness.Get(row, "Button"));
            Assert.Equal(!before, run() != null);
            Assert.Equal(!before, ((Func<bool>)Harness.Get(row, "Toggle"))());
            app.Press(Harness.Get(row, "Button"));
            Assert.Equal(before, run() != null);
        }

        [Fact]
        public void TheProfileRowsShowTheServersProfile()
        {
            app.Login("ana@rallavan.example", "rallavan");
            string[] labels = { "profile.company", "profile.center", "profile.box" };
            // Each row's Value is a delegate, called here to get the text the row shows.
            string[] values = labels.Select(l => ((Func<string>)Harness.Get(app.Row("profileCards", l), "Value"))()).ToArray();
            Assert.Equal(new[] { "RallaVan Demo S.L.", "Oficina Barcelona", "Caja 01 · Recepción" }, values);
            app.Press(app.Field("logoutButton"));
            Assert.False(Session.IsLoggedIn);
        }
    }
}
