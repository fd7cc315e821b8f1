using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace LandscapeSuite.UI
{
  /// <summary>
  /// Quiets the second press of a double-click on a card. Windows sends a
  /// card two presses — one for the card, one for the double click — and
  /// the card's own answer alone is what the user asked.
  /// </summary>
  public sealed class ClickGate
  {
    /// <summary>
    /// Set by a double-click press so the up that follows it is not answered a second time; cleared
    /// by the next up.
    /// </summary>
    bool _swallowUp;

    /// <summary>A press has gone down: is this its answer?</summary>
    /// <param name="clickCount">The click count the press arrived with.</param>
    public bool Down(int clickCount)
    {
      // Only the double itself is the answer; a single press returns false and leaves the up to
      // answer it.
      if (clickCount == 2) {
        _swallowUp = true;
        return true;
      }

      // A triple or faster keeps the up quiet as well, while a single press clears any flag left
      // over.
      _swallowUp = clickCount > 2;
      return false;
    }

    /// <summary>Is this press on the pencil, and so not a click on the card?</summary>
    /// <param name="originalSource">The element a preview arrived on.</param>
    /// <param name="stopAt">The element the walk ends at.</param>
    public static bool OnPencil(object originalSource, object stopAt)
    {
      DependencyObject element = originalSource as DependencyObject;

      // Stops at stopAt, so a pencil outside the card's own element is never counted.
      while (element is not null && element != stopAt) {
        if (element is FrameworkElement framework &&
            framework.Name == "TileEdit") {
          return true;
        }

        if (element is TextBlock text && text.Text == "✎") {
          return true;
        }

        // Content elements such as a Run are not visuals, and VisualTreeHelper would throw on
        // them, so those climb the logical tree.
        element = element is Visual || element is System.Windows.Media.Media3D.Visual3D
          ? VisualTreeHelper.GetParent(element)
          : LogicalTreeHelper.GetParent(element);
      }

      return false;
    }

    /// <summary>A press has come up: is it the card's to be answered?</summary>
    public bool Up()
    {
      // Swallows exactly one up, then lets the next one through.
      if (_swallowUp) {
        _swallowUp = false;
        return false;
      }

      return true;
    }
  }
}
