using System;
using System.Collections.Generic;
using System.Globalization;

using Codes = LandscapeSuite.Core.Codes;

namespace LandscapeSuite.UI
{
  /// <summary>Everything the Close Gaps board is drawn from, and nothing of how.</summary>
  /// <remarks>
  /// The plan is read here and handed over as words, and the screen puts only
  /// its own true-or-false in with them. Which chip is a pin, what a slide is,
  /// which library is being asked about and where a tab goes — none of those
  /// is for a screen to say.
  /// </remarks>
  internal sealed class CloseGapsModel
  {
    /// <summary>One library along the tab strip.</summary>
    public sealed class Tab
    {
      public string Library = "";
      public string Text = "";
      public bool Selected;
      public bool HasWork;
      public bool NothingPlaced;
    }

    /// <summary>One number on a row: its three sizes, with every colour already chosen.</summary>
    public sealed class Chip
    {
      public int Number;
      public string Text = "";
      public string Code = "";
      public string Key = "";
      public string ItemName = "";
      public string IssuedRev = "";
      public Codes.ChipState State;
      public bool Slides;

      // How the chip is drawn: Live, Pinned, Omitted, Gap, Hole or Slides.
      public string Look = "";

      // The hover description.
      public string Tip = "";
      public bool OffersLetGo;
    }

    /// <summary>One printed row: its numbers now and its numbers as they will print.</summary>
    public sealed class ChipLine
    {
      public int First;
      public readonly List<Chip> Now = new List<Chip>();
      public readonly List<Chip> After = new List<Chip>();

      // Each slide whose two ends both fall on this line, from number to number.
      public readonly List<KeyValuePair<int, int>> Arrows
        = new List<KeyValuePair<int, int>>();
    }

    /// <summary>A prefix's heading and the rows under it.</summary>
    public sealed class Prefix
    {
      public string Name = "";
      public string Line = "";
      public readonly List<ChipLine> Lines = new List<ChipLine>();
    }

    /// <summary>A number held back for a sheet already printed.</summary>
    public sealed class Back
    {
      public string Key = "";
      public string Line = "";
      public string PutBackWord = "";
      public bool CanPutBack;
      public int OldNumber;
      public string LeaveWord = "";
      public string Why = "";
    }

    public readonly List<Tab> Tabs = new List<Tab>();
    public string Library = "";
    public string Headline = "";
    public readonly List<Prefix> Prefixes = new List<Prefix>();
    public readonly List<Back> Returning = new List<Back>();
    public string Button = "";
    public string Foot = "";

    /// <summary>A shape with nothing to draw: the tabs and the plan both empty.</summary>
    public bool Empty => Tabs.Count == 0;

    /// <summary>The button is drawn only with words to put in it.</summary>
    public bool ButtonVisible => Button.Length > 0;

    /// <summary>How many numbers one printed line carries; a run breaks there.</summary>
    public const int NumbersPerLine = 13;

    /// <summary>Reads the codes planned for this project, one library's tab open.</summary>
    /// <param name="plans">Every library with codes in it.</param>
    /// <param name="library">The library whose tab is open, if any is.</param>
    /// <param name="leftAlone">Keys of held numbers already left where they are.</param>
    public static CloseGapsModel From(IList<Codes.LibraryPlan> plans, string library,
      ICollection<string> leftAlone = null)
    {
      CloseGapsModel m = new CloseGapsModel();

      // A null or empty list gives a model with no tabs, so Empty is true, and only the headline
      // is set.
      if (plans is null || plans.Count == 0) {
        m.Headline =
          "This project has given out no codes yet: there is nothing to close.";

        return m;
      }

      Codes.LibraryPlan shown = null;

      foreach (Codes.LibraryPlan p in plans) {
        // The name is matched with an ordinal comparison: case and culture both count.
        if (p is not null &&
          string.Equals(p.Library, library, StringComparison.Ordinal)) {
          shown = p;

          break;
        }
      }

      // Not the first tab regardless: with no library named, the first
      // tab with work to do is the one that opens the board.
      if (shown is null) {
        foreach (Codes.LibraryPlan p in plans) {
          if (p is not null && p.HasWork) {
            shown = p;

            break;
          }
        }
      }

      if (shown is null) {
        // Reached only when no name matched and no library has work; this throws if plans[0] is
        // null.
        shown = plans[0];
      }

      foreach (Codes.LibraryPlan p in plans) {
        if (p is null) {
          continue;
        }

        m.Tabs.Add(new Tab
        {
          Library = p.Library,
          Text = p.Tab,
          Selected = object.ReferenceEquals(p, shown),
          HasWork = p.HasWork,
          NothingPlaced = p.NothingPlaced
        });
      }

      m.Library = shown.Library;
      m.Headline = shown.Headline ?? "";
      // A library with no work gets an empty button and foot, so ButtonVisible is false.
      m.Button = shown.HasWork ? (shown.Button ?? "") : "";
      m.Foot = shown.HasWork ? (shown.Foot ?? "") : "";

      foreach (Codes.PrefixPlan pp in shown.Prefixes) {
        m.Prefixes.Add(PrefixOf(pp));
      }

      foreach (Codes.Returning r in shown.Returning) {
        // One already left where it is stays off the list.
        if (leftAlone is not null && leftAlone.Contains(r.Key)) {
          continue;
        }

        m.Returning.Add(new Back
        {
          Key = r.Key,
          Line = r.Line,
          PutBackWord = r.Button,
          OldNumber = r.OldNumber,
          CanPutBack = r.CanPutBack,
          Why = r.Why ?? "",
          LeaveWord = "Leave It at " + Digits(r.NowCode)
        });
      }

      return m;
    }

    /// <summary>One prefix, split at the number a printed line won't hold.</summary>
    static Prefix PrefixOf(Codes.PrefixPlan pp)
    {
      Prefix f = new Prefix { Name = pp.Prefix, Line = pp.Line };

      // Lines run from 1 up to the highest number either half carries.
      int top = 0;

      foreach (Codes.GapChip c in pp.Now) {
        if (c.Number > top) {
          top = c.Number;
        }
      }

      foreach (Codes.GapChip c in pp.After) {
        if (c.Number > top) {
          top = c.Number;
        }
      }

      // A prefix whose numbers are all zero or below gets a heading and no rows.
      if (top <= 0) {
        return f;
      }

      // The rows are 1–13, 14–26 and so on; with a top of 27 there are three rows, the last
      // holding only 27.
      for (int first = 1; first <= top; first += NumbersPerLine) {
        ChipLine ln = new ChipLine { First = first };
        // With first at 14, last is 14 + 13 - 1 = 26.
        int last = first + NumbersPerLine - 1;

        foreach (Codes.GapChip c in pp.Now) {
          if (c.Number >= first && c.Number <= last) {
            ln.Now.Add(ChipOf(c, pp.Width, false));
          }
        }

        foreach (Codes.GapChip c in pp.After) {
          if (c.Number >= first && c.Number <= last) {
            ln.After.Add(ChipOf(c, pp.Width, true));
          }
        }

        // An arrow is two addresses; one that reaches past the line is
        // not drawn.
        foreach (Codes.Slide s in pp.Slides) {
          if (s.FromNumber >= first && s.FromNumber <= last &&
            s.ToNumber >= first && s.ToNumber <= last) {
            ln.Arrows.Add(new KeyValuePair<int, int>(s.FromNumber, s.ToNumber));
          }
        }

        f.Lines.Add(ln);
      }

      return f;
    }

    /// <summary>
    /// One number, worked out for drawing: its padded text, its look, its
    /// hover text and whether it offers letting go.
    /// </summary>
    static Chip ChipOf(Codes.GapChip c, int width, bool after)
    {
      Chip chip = new Chip
      {
        Number = c.Number,
        Text = c.Number.ToString(CultureInfo.InvariantCulture).PadLeft(Math.Max(1, width), '0'),
        Code = c.Code ?? "",
        Key = c.Key ?? "",
        ItemName = c.ItemName ?? "",
        IssuedRev = c.IssuedRev ?? "",
        State = c.State,
        Slides = c.Slides
      };

      // A pinned number offers letting go only when it was issued on a revision, since a typed pin
      // has no revision; an omitted number always offers it.
      chip.OffersLetGo =
        (c.State == Codes.ChipState.Pinned && chip.IssuedRev.Length > 0) ||
        c.State == Codes.ChipState.Omitted;

      // On the revised half a number that slides reads as sliding; the
      // rest keep the look of their state.
      if (after && c.Slides) {
        chip.Look = "Slides";
      } else {
        switch (c.State) {
          case Codes.ChipState.Pinned:
            chip.Look = "Pinned";
            break;
          case Codes.ChipState.Omitted:
            chip.Look = "Omitted";
            break;
          case Codes.ChipState.Gap:
            chip.Look = "Gap";
            break;
          case Codes.ChipState.Hole:
            chip.Look = "Hole";
            break;
          default:
            chip.Look = "Live";
            break;
        }
      }

      // Trimmed so a blank name does not leave a stray space after the code.
      string named = chip.ItemName.Trim();

      switch (chip.Look) {
        case "Pinned":
          // The item name follows the code when there is one.
          chip.Tip = chip.Code + (named.Length > 0 ? " " + named : "") +
            (chip.IssuedRev.Length > 0
              ? " · on Rev " + chip.IssuedRev + ": stays"
              : " · its typed code: stays");

          break;

        case "Omitted":
          chip.Tip = chip.Code + (named.Length > 0 ? " " + named : "") +
            " · erased after Rev " + chip.IssuedRev +
            ": omitted, its number kept";

          break;

        case "Gap":
          chip.Tip = chip.Code + (named.Length > 0 ? " " + named : "") +
            " · erased, never issued: closes";

          break;

        case "Hole":
          // A hole has no item behind it, so no name is added.
          chip.Tip = chip.Code + " · held by nothing: closes";

          break;

        case "Slides":
          chip.Tip = chip.Code + (named.Length > 0 ? " " + named : "") +
            " · slides down to here";

          break;

        default:
          // A live number: it slides down or it stays.
          chip.Tip = chip.Code + (named.Length > 0 ? " " + named : "") +
            (c.Slides ? " · slides down" : " · stays");

          break;
      }

      return chip;
    }

    /// <summary>The numbers a code prints, padded to the library's string width.</summary>
    internal static string Digits(string code)
    {
      string pre;
      int number, width;

      if (Codes.GapPlan.Split(code, out pre, out number, out width)) {
        // The digits are rebuilt from the parsed number, so they follow the code's own width.
        return number.ToString(CultureInfo.InvariantCulture).PadLeft(Math.Max(1, width), '0');
      }

      // A code that does not split is returned as it was, and null becomes "".
      return code ?? "";
    }

    /// <summary>
    /// The question that asks whether a pinned number is to be given up.
    /// </summary>
    /// <remarks>
    /// Carries whether a letting go releases anything, and names any sheet
    /// already printed that the number is on.
    /// </remarks>
    public static AskQuestion LetGoQuestion(Codes.LetGoPlan plan,
      IList<Codes.SheetCarry> sheets)
    {
      // A null plan gives no question at all, so the caller must check for null.
      if (plan is null) {
        return null;
      }

      string body = plan.Body ?? "";

      if (sheets is not null && sheets.Count > 0) {
        List<string> parts = new List<string>();

        foreach (Codes.SheetCarry s in sheets) {
          parts.Add(s.ToString());
        }

        // The sheet list is added after the body with a space, or on its own when the body is
        // empty.
        body = body + (body.Length > 0 ? " " : "") +
          "It is on " + string.Join(", ", parts.ToArray()) +
          ": those sheets print the new codes at their next issue.";
      }

      return new AskQuestion(
        (plan.Title ?? "").TrimEnd('?'),
        plan.Title,
        body,
        plan.Releases ? "Let It Go, Slide" : "Let It Go",
        "Keep It",
        null,
        "The sheets already sent stay as they were; Health keeps a line for the next issue.");
    }
  }
}
