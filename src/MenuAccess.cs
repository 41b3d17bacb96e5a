/*
 * Returns one of three pause-menu buttons, chosen by matching a field-name string, and sets the
 * GUI manager's input-blocking and cursor-showing flags.
 */
using UnityEngine.UI;

namespace PEAK_Tool_Belt
{
  /// <summary>Access to PauseMenuMainPage buttons by field name.</summary>
  internal static class MenuAccess
  {
    public static Button GetPauseMenuButton(PauseMenuMainPage page, string fieldName)
    {
      if (page == null) return null;
      try
      {
        if (fieldName == "m_resumeButton") return page.m_resumeButton;
        if (fieldName == "m_settingsButton") return page.m_settingsButton;
        if (fieldName == "m_quitButton") return page.m_quitButton;
      }
      catch { }
      // Reached for a null page, any unmatched name, or an exception while reading a field.
      return null;
    }

    public static void SetMenuWindowFlags(GUIManager gui, bool blocking, bool showingCursor)
    {
      if (gui == null) return;
      gui.windowBlockingInput = blocking;
      gui.windowShowingCursor = showingCursor;
    }
  }
}
