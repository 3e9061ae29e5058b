/*
 * Defines a borderless modal agreement dialog and a holder for login state. AgreementForm fills
 * two placeholders in the agreement text, shows it read-only, and sets Agreed according to how the
 * dialog closed; Escape counts as disagreeing. LoginResult keeps fields that ReadBan and
 * ReadMaintenance refresh from a parsed dictionary. Each of those methods reports whether the
 * state it tracks changed, and WaitNow counts the stored ticket wait down from the moment it was
 * read.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Text;
using System.Windows.Forms;

namespace EvtaNix.Launcher
{
 // Non-Disclosure / Confidentiality Agreement with AGREE/DISAGREE. Body is word-wrapped text so the agreement is easy to scroll.
 internal sealed class AgreementForm : Form
 {
  public const string Title = "Non-Disclosure and Confidentiality Agreement";
  public readonly RichTextBox Body;
  public readonly GlowButton AgreeButton;
  public readonly GlowButton DisagreeButton;
  public bool Agreed { get; private set; }

  /// <summary>
  /// Line endings are normalized by turning CRLF into LF before turning every LF into CRLF, so
  /// existing pairs are not doubled. Null text or name becomes empty. The date uses the invariant
  /// culture: the full month name, the day without a leading zero, and a four-digit year.
  /// </summary>
  public static string Fill(string text, string name, DateTime today)
  {
   return (text ?? "").Replace("\r\n", "\n").Replace("\n", "\r\n")
    .Replace("[Provided in launcher]", name ?? "")
    .Replace("[Recorded by launcher]", today.ToString("MMMM d, yyyy", System.Globalization.CultureInfo.InvariantCulture));
  }

  public AgreementForm(string text, string name)
  {
   Text = Title; FormBorderStyle = FormBorderStyle.None;
   StartPosition = FormStartPosition.CenterParent;
   ShowInTaskbar = false; BackColor = Theme.Bg; DoubleBuffered = true;
   ClientSize = new Size(Theme.P(780), Theme.P(640));
   KeyPreview = true;
   // KeyPreview lets the form see Escape even while a child control has focus.
   KeyDown += delegate (object s, KeyEventArgs e) { if (e.KeyCode == Keys.Escape) { Agreed = false; Close(); } };
   // Side margins are 30 scaled pixels each. The box ends 112 scaled pixels above the bottom,
   // which leaves room for the hint line painted at 100 and the button row.
   Body = new RichTextBox { ReadOnly = true, BorderStyle = BorderStyle.None, BackColor = Theme.Field, ForeColor = Theme.Text,
    Font = Theme.Font(10.5f, FontStyle.Regular), ScrollBars = RichTextBoxScrollBars.Vertical,
    WordWrap = true, DetectUrls = false, Location = new Point(Theme.P(30), Theme.P(76)),
    Size = new Size(ClientSize.Width - Theme.P(60), ClientSize.Height - Theme.P(76) - Theme.P(112)) };
   Body.Text = Fill(text, name, DateTime.Now);
   Body.TabStop = false;
   Controls.Add(Body);
   AgreeButton = new GlowButton { Text = "AGREE", Look = GlowButton.Style.Green, Size = new Size(Theme.P(170), Theme.P(44)), Font = Theme.Font(13f, FontStyle.Bold) };
   DisagreeButton = new GlowButton { Text = "DISAGREE", Look = GlowButton.Style.Cyan, Size = new Size(Theme.P(170), Theme.P(44)), Font = Theme.Font(13f, FontStyle.Bold) };
   // The buttons sit 26 scaled pixels above the bottom edge. The two 170-wide buttons are centered
   // with a 24-pixel gap, since AGREE ends 12 left of center and DISAGREE starts 12 right of it.
   int rowY = ClientSize.Height - Theme.P(44) - Theme.P(26);
   AgreeButton.Location = new Point(ClientSize.Width / 2 - Theme.P(170) - Theme.P(12), rowY);
   DisagreeButton.Location = new Point(ClientSize.Width / 2 + Theme.P(12), rowY);
   AgreeButton.Click += delegate { Agreed = true; Close(); };
   DisagreeButton.Click += delegate { Agreed = false; Close(); };
   Controls.Add(AgreeButton); Controls.Add(DisagreeButton);
   // Once shown, the text scrolls to its start and focus goes to AGREE rather than the
   // non-tabbable text box.
   Shown += delegate { Body.SelectionStart = 0; Body.ScrollToCaret(); AgreeButton.Focus(); };
  }
  protected override void OnPaint(PaintEventArgs e)
  {
   Graphics g = e.Graphics; g.SmoothingMode = SmoothingMode.AntiAlias; g.TextRenderingHint = TextRenderingHint.ClearTypeGridFit;
   // The outline is inset by one pixel and shrunk by three so the 1.5-pixel pen stays inside the
   // client area.
   using (GraphicsPath p = Theme.Chamfer(new RectangleF(1, 1, ClientSize.Width - 3, ClientSize.Height - 3), Theme.P(18)))
   using (var fill = new SolidBrush(Theme.Panel)) using (var pen = new Pen(Theme.Cyan, 1.5f)) { g.FillPath(fill, p); g.DrawPath(pen, p); }
   using (Font tf = Theme.Font(15, FontStyle.Bold)) using (var b = new SolidBrush(Theme.Cyan)) g.DrawString(Title.ToUpperInvariant(), tf, b, new RectangleF(Theme.P(28), Theme.P(22), ClientSize.Width - Theme.P(56), Theme.P(34)));
   // Math.Max keeps the accent bar at least 2 pixels tall at small scales.
   using (var bar = new SolidBrush(Theme.Cyan)) g.FillRectangle(bar, Theme.P(30), Theme.P(58), Theme.P(60), Math.Max(2, Theme.P(2)));
   using (Font sf = Theme.Font(9.5f, FontStyle.Regular)) using (var b = new SolidBrush(Theme.Muted))
    g.DrawString("Read the agreement. AGREE enables PLAY for this login; DISAGREE keeps PLAY off.", sf, b, new RectangleF(Theme.P(30), ClientSize.Height - Theme.P(100), ClientSize.Width - Theme.P(60), Theme.P(22)));
  }
 }

 // The result of a login. HasCharacter false means the first-time name entry must be filled in instead.
 internal sealed class LoginResult
 {
  public bool Ok, Banned, Unverified, HasCharacter, Agreed, IsBanned, Maintenance, BanDevice;
  public bool CanPlay = true;
  public string Error, AccountId, Ticket, GameServer, BanReason, CharName, CharTag, MaintenanceText = "";
  public int Faction = -1;
  public long BanUntil, TicketWait;
  public DateTime WaitRead = DateTime.UtcNow;         // when TicketWait was measured; WaitNow subtracts elapsed so the wait ticks down
  /// <summary>
  /// Example: TicketWait 120 read 50 seconds ago gives 70. The result never goes below 0.
  /// </summary>
  public long WaitNow { get { return Math.Max(0, TicketWait - (long)(DateTime.UtcNow - WaitRead).TotalSeconds); } }
  public string CharacterText
  {
   // With the default Faction of -1, the text ends in "no faction yet".
   get { if (!HasCharacter) return "none yet"; return CharName + "#" + CharTag + (Faction >= 0 ? " - " + FactionName(Faction) : " - no faction yet"); }
  }
  /// <summary>
  /// Any number other than 0, 1 or 2 gives an empty name.
  /// </summary>
  public static string FactionName(int f) { switch (f) { case 0: return "IMPERIUM"; case 1: return "FEDERATION";
   case 2: return "SYNDICATE"; default: return ""; } }
  public static string Span(long seconds)
  {
   // Seconds round up to whole minutes. 61 s gives "2 min", 0 or negative shows "1 min", and 3600
   // s gives "1 h 0 min".
   long m = (Math.Max(0L, seconds) + 59) / 60;
   if (m < 60) return string.Format("{0} min", Math.Max(1L, m));
   return string.Format("{0} h {1} min", m / 60, m % 60);
  }
  /// <summary>
  /// A missing or non-dictionary "banned" entry clears the ban fields. The method also reloads
  /// ticketWait and restarts its countdown. It returns true only when the banned flag or the reason
  /// changed, not the until, device or wait values.
  /// </summary>
  public bool ReadBan(Dictionary<string, object> d)
  {
   bool wasBanned = IsBanned; string oldReason = BanReason;
   object b; Dictionary<string, object> ban = d.TryGetValue("banned", out b) ? b as Dictionary<string, object> : null;
   IsBanned = ban != null;
   object r; BanReason = ban != null && ban.TryGetValue("reason", out r) && r != null ? Convert.ToString(r) : "";
   object u; BanUntil = ban != null && ban.TryGetValue("until", out u) && u != null ? Convert.ToInt64(u) : 0;
   object de; BanDevice = ban != null && ban.TryGetValue("device", out de) && de is bool && (bool)de;
   object tw; TicketWait = d.TryGetValue("ticketWait", out tw) && tw != null ? Convert.ToInt64(tw) : 0; WaitRead = DateTime.UtcNow;
   return wasBanned != IsBanned || oldReason != BanReason;
  }
  /// <summary>
  /// Maintenance alone does not block while CanPlay is true.
  /// </summary>
  public bool Blocked { get { return Maintenance && !CanPlay; } }
  public bool ReadMaintenance(Dictionary<string, object> d)
  {
   bool was = Blocked;
   object mt; Maintenance = d.TryGetValue("maintenance", out mt) && mt is bool && (bool)mt;
   // A missing or non-bool canPlay counts as true.
   object pl; CanPlay = !(d.TryGetValue("canPlay", out pl) && pl is bool) || (bool)pl;
   // The text comes from maintenanceText, then maintenanceMessage, then the fixed default,
   // skipping null or empty values.
   object t, p; MaintenanceText = d.TryGetValue("maintenanceText", out t) && t != null && Convert.ToString(t).Length > 0 ? Convert.ToString(t) : (d.TryGetValue("maintenanceMessage", out p) && p != null && Convert.ToString(p).Length > 0 ? Convert.ToString(p) : "EvtaNix is in maintenance.");
   // The return value reports only a flip of Blocked.
   return was != Blocked;
  }
 }
}
