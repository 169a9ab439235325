using VelneVik.Services;
using Xunit;

namespace VelneVik.Tests;

public class AuthorizationFeatureGateTests
{
    /// <summary>
    /// Both are taken when the class loads: 30 days ahead stays valid for the whole run, and one
    /// day back is always expired.
    /// </summary>
    private static readonly DateTime Future = DateTime.Now.AddDays(30);
    private static readonly DateTime Past = DateTime.Now.AddDays(-1);

    [Fact]
    public void Authoritative_answers_set_use_and_report_the_one_that_ends_it()
    {
        // With a limit of 2, the second non-authoritative check in a row ends use.
        var gate = new AuthorizationFeatureGate(2);
        // Use is denied until an answer or a date grants it.
        Assert.False(gate.CanUseFeatures);

        // The return value is true only on the change from usable to unusable. Granting use, or
        // staying denied, returns false.
        Assert.False(gate.ApplyServerCheck(true, true, Future));
        Assert.True(gate.CanUseFeatures);

        Assert.True(gate.ApplyServerCheck(true, false, Future));
        Assert.False(gate.CanUseFeatures);
        Assert.False(gate.ApplyServerCheck(true, false, Future));

        Assert.False(gate.ApplyServerCheck(true, true, Future));
        Assert.True(gate.CanUseFeatures);
    }

    [Fact]
    public void Checks_in_a_row_without_an_authoritative_answer_end_use_at_the_limit()
    {
        var gate = new AuthorizationFeatureGate(2);
        gate.ApplyServerCheck(true, true, Future);

        Assert.False(gate.ApplyServerCheck(false, false, DateTime.MinValue));
        Assert.True(gate.CanUseFeatures);
        // An authoritative answer starts the count again.
        gate.ApplyServerCheck(true, true, Future);
        Assert.False(gate.ApplyServerCheck(false, false, DateTime.MinValue));
        Assert.True(gate.CanUseFeatures);

        Assert.True(gate.ApplyServerCheck(false, false, DateTime.MinValue));
        Assert.False(gate.CanUseFeatures);
        Assert.False(gate.ApplyServerCheck(false, false, DateTime.MinValue));
    }

    [Fact]
    public void An_expired_date_denies_use()
    {
        var gate = new AuthorizationFeatureGate(2);
        // Use was never granted, so there is no change to report.
        Assert.False(gate.UpdateAuthorization(Past));
        Assert.False(gate.CanUseFeatures);
        Assert.False(gate.ApplyServerCheck(true, true, Past));
        Assert.False(gate.CanUseFeatures);

        Assert.False(gate.UpdateAuthorization(Future));
        Assert.True(gate.CanUseFeatures);
        Assert.True(gate.UpdateAuthorization(Past));
        Assert.False(gate.CanUseFeatures);

        // Expired between two checks: the next check reports the end even without an authoritative answer.
        gate.UpdateAuthorization(DateTime.Now.AddMilliseconds(50));
        Thread.Sleep(100);
        Assert.True(gate.ApplyServerCheck(false, false, DateTime.MinValue));
        Assert.False(gate.ApplyServerCheck(false, false, DateTime.MinValue));
    }
}
