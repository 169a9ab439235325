using System;

namespace VelneVik.Services;

/// <summary>
/// 授权功能闸门：MainWindow 的所有功能都经此判断是否可用。
/// Use is allowed only after an authoritative answer that is authenticated and not expired. The
/// number given to the constructor is how many checks in a row may go without an authoritative
/// answer: the check that reaches it denies use (连续无法验证授权). Each call returns true when it is
/// the one that ends use, also when the date expired since the last call.
/// </summary>
public sealed class AuthorizationFeatureGate
{
    private readonly int _maxUnverifiedChecks;
    private int _unverifiedChecks;
    private bool _authorized;
    private DateTime _expireTime = DateTime.MinValue;
    private bool _allowedAfterLastCall;

    public AuthorizationFeatureGate(int maxUnverifiedChecks)
    {
        _maxUnverifiedChecks = maxUnverifiedChecks;
    }

    /// <summary>An expired date denies use even between two checks.</summary>
    public bool CanUseFeatures => _authorized && DateTime.Now < _expireTime;

    /// <summary>
    /// An expiry date from the server (start check, remote licence renewal) is authoritative.
    /// </summary>
    public bool UpdateAuthorization(DateTime expireTime)
    {
        return ApplyServerCheck(true, true, expireTime);
    }

    public bool ApplyServerCheck(bool isAuthoritative, bool isAuthenticated, DateTime expireTime)
    {
        if (isAuthoritative)
        {
            _unverifiedChecks = 0;
            _authorized = isAuthenticated;
            _expireTime = expireTime;
        }
        else if (++_unverifiedChecks >= _maxUnverifiedChecks)
        {
            _authorized = false;
        }
        var couldUse = _allowedAfterLastCall;
        _allowedAfterLastCall = CanUseFeatures;
        return couldUse && !_allowedAfterLastCall;
    }
}
