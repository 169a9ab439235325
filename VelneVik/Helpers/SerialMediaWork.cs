using System;
using System.Threading;
using System.Threading.Tasks;

namespace VelneVik.Helpers;

/// <summary>
/// 串行执行媒体任务（视频缩略图）：one job at a time, so only one MediaPlayer is open at once.
/// </summary>
public sealed class SerialMediaWork
{
    private readonly SemaphoreSlim _gate = new(1, 1);

    /// <summary>A job still waiting for its turn is dropped when the token is cancelled.</summary>
    public async Task<T> RunAsync<T>(Func<Task<T>> work, CancellationToken cancellationToken)
    {
        await _gate.WaitAsync(cancellationToken);
        try
        {
            return await work();
        }
        finally
        {
            _gate.Release();
        }
    }
}
