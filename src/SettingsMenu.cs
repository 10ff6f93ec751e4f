/*
 * Builds the language and theme entries three ways: classic MenuItem submenus for the tray, a
 * ToolStrip menu with two submenus, and a separate strip with the languages only. Each entry is
 * created in the same order as L10n.Codes or Modes, and Update finds its entry again by that
 * index. Update sets the captions and the checks and is called on construction and whenever a
 * strip opens. SetScale swaps the strips' shared font.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace RallaVan
{
  // The language and theme choices, as the tray menu's two submenus, the logged-out
  // settings button's menu and the language row's picker. A choice goes through L10n.Set
  // and Palette.SetMode, which keep it and tell everyone.
  internal sealed class SettingsMenu
  {
    /// <summary>
    /// "x" is only a placeholder, because Update, run at the end of the constructor, sets the real
    /// caption.
    /// </summary>
    public readonly MenuItem LanguageItem = new MenuItem("x");
    public readonly MenuItem ThemeItem = new MenuItem("x");
    public readonly ContextMenuStrip Strip = new ContextMenuStrip();
    public readonly ContextMenuStrip LanguageStrip = new ContextMenuStrip();

    /// <summary>
    /// Modes, ModeKeys and the theme entries are parallel by index, so they must be reordered
    /// together.
    /// </summary>
    private static readonly ThemeMode[] Modes = { ThemeMode.System, ThemeMode.Light, ThemeMode.Dark };
    private static readonly string[] ModeKeys = { "theme.system", "theme.light", "theme.dark" };
    private readonly ToolStripMenuItem languageSub = new ToolStripMenuItem();
    private readonly ToolStripMenuItem themeSub = new ToolStripMenuItem();
    private Font stripFont;

    public SettingsMenu()
    {
      for (int i = 0; i < L10n.Codes.Length; i++)
      {
        string code = L10n.Codes[i];
        // The handler captures a fresh local on each pass, so each entry picks its own language
        // and not the loop's last value.
        EventHandler pick = (s, e) => L10n.Set(code);
        // Language names are fixed labels; Update changes only their checks, not their text.
        LanguageItem.MenuItems.Add(new MenuItem(L10n.Names[i], pick) { RadioCheck = true });
        languageSub.DropDownItems.Add(new ToolStripMenuItem(L10n.Names[i], null, pick));
        LanguageStrip.Items.Add(new ToolStripMenuItem(L10n.Names[i], null, pick));
      }
      for (int i = 0; i < Modes.Length; i++)
      {
        ThemeMode mode = Modes[i];
        EventHandler pick = (s, e) => Palette.SetMode(mode);
        ThemeItem.MenuItems.Add(new MenuItem("x", pick) { RadioCheck = true });
        themeSub.DropDownItems.Add(new ToolStripMenuItem("x", null, pick));
      }
      Strip.Items.Add(languageSub);
      Strip.Items.Add(themeSub);
      // The strips refresh just before they show, so a choice made elsewhere appears. The MenuItem
      // pair has no such hook here and changes only when Update is called.
      Strip.Opening += (s, e) => Update();
      LanguageStrip.Opening += (s, e) => Update();
      Update();
    }

    // Texts in the current language, and a check on the current choices.
    public void Update()
    {
      LanguageItem.Text = languageSub.Text = L10n.T("language");
      ThemeItem.Text = themeSub.Text = L10n.T("theme");
      for (int i = 0; i < L10n.Codes.Length; i++)
      {
        // One language is checked when L10n.Code is among Codes, none otherwise.
        bool on = L10n.Codes[i] == L10n.Code;
        LanguageItem.MenuItems[i].Checked = on;
        ((ToolStripMenuItem)languageSub.DropDownItems[i]).Checked = on;
        ((ToolStripMenuItem)LanguageStrip.Items[i]).Checked = on;
      }
      for (int i = 0; i < Modes.Length; i++)
      {
        bool on = Modes[i] == Palette.Mode;
        ThemeItem.MenuItems[i].Text = themeSub.DropDownItems[i].Text = L10n.T(ModeKeys[i]);
        ThemeItem.MenuItems[i].Checked = on;
        ((ToolStripMenuItem)themeSub.DropDownItems[i]).Checked = on;
      }
    }

    // The strips follow the window's scale.
    public void SetScale(float scale)
    {
      // 12 px at scale 1, for example 18 px at scale 1.5. The size is given in pixels, not points.
      var font = new Font("Segoe UI", 12f * scale, FontStyle.Regular, GraphicsUnit.Pixel);
      Strip.Font = LanguageStrip.Font = font;
      // The old font is disposed only after both strips hold the new one, since this class owns
      // the font they share.
      if (stripFont != null) stripFont.Dispose();
      stripFont = font;
    }
  }
}
