// TEMPORARY compile skeleton (branch wip only): the helper of this issue deletes this file and writes the real classes.
#pragma warning disable CS0067
using System.Windows;
using System.Windows.Controls;
using VelneVik.Models;
using VelneVik.Services;

namespace RendaVik
{
    public class UpdaterRelay
    {
        public UpdaterRelay(string baseDir, System.Net.Http.HttpClient client, Func<CancellationToken, Task> waitForUpdaterExit) { }
        public Task ApplyAsync(CancellationToken cancellationToken) => throw new NotImplementedException();
    }
}
