/*
 * Toggles a window's no-activate style so the widget can take focus only while editing, and tracks
 * the one editor holding edit focus.
 */
namespace VelneVik.Views
{
    public static class DesktopWidgetInteraction
    {
        private const int WsExNoActivate = 0x08000000;

        public static int UpdateWindowStyleForEditing(int currentStyle, bool isEditing)
        {
            if (!isEditing)
            {
                return currentStyle | WsExNoActivate;
            }

            // Clearing only this bit lets the window activate for typing; other style bits are
            // kept.
            return currentStyle & ~WsExNoActivate;
        }
    }

    public sealed class TodoEditorFocusCoordinator
    {
        private object? _activeEditor;

        public void Activate(object editor)
        {
            _activeEditor = editor;
        }

        public bool IsActive(object editor)
        {
            return ReferenceEquals(_activeEditor, editor);
        }

        public bool Deactivate(object editor)
        {
            // A stale editor cannot clear a newer one's claim.
            if (!IsActive(editor))
            {
                return false;
            }

            _activeEditor = null;
            return true;
        }
    }
}
