// TEMPORARY compile skeleton (branch wip only).
namespace LanmeFen;
public class ReleaseNote { }
public class FileItem { }
public static class Program { [STAThread] public static void Main() { } }
