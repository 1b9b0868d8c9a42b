/*
 * Re-enables at startup the child accounts whose recorded disable no longer qualifies. It reads
 * every record from the account-disable store and sorts each into one of three outcomes.
 * ReconcileAsync decides the outcome for each record, and ReenableAsync performs the change, first
 * on the account through the account manager and then in the store. The fallback switch is read
 * once from MonitoringOptions at construction, so a changed setting applies only to a new
 * instance.
 */
using SolleTor.Keeper.MR.Options;
using SolleTor.Monitor.Abstractions;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace SolleTor.Keeper.MR.Services;

/// <summary>
/// Startup reconcile for the device-lock account-disable fallback. Re-enables any child account
/// whose disable is recorded but must not stand: the fallback has been switched off, or the
/// account is no longer a configured child account. Accounts that still qualify stay disabled
/// for the normal restore path to handle - nothing else is touched.
/// </summary>
public sealed class AccountDisableReconciler
{
    private readonly AccountDisableStateStore _store;
    private readonly IUserAccountManager _userAccountManager;
    private readonly bool _featureEnabled;
    private readonly ILogger<AccountDisableReconciler> _logger;

    public AccountDisableReconciler(
        AccountDisableStateStore store,
        IUserAccountManager userAccountManager,
        IOptions<MonitoringOptions> options,
        ILogger<AccountDisableReconciler> logger)
    {
        _store = store;
        _userAccountManager = userAccountManager;
        _featureEnabled = options.Value.DisableUserAccountOnDeviceLock;
        _logger = logger;
    }

    public async Task<AccountDisableReconcileResult> ReconcileAsync(
        IReadOnlyCollection<string>? configuredChildSids,
        CancellationToken cancellationToken)
    {
        // An empty store returns the shared Empty result at once, with no logging and no account
        // touched.
        var disabled = _store.GetDisabledAccounts();
        if (disabled.Count == 0)
        {
            return AccountDisableReconcileResult.Empty;
        }

        var reenabledFeatureOff = new List<string>();
        var reenabledOrphaned = new List<string>();
        var keptDisabled = new List<string>();

        foreach (var record in disabled)
        {
            var sid = record.UserSid;

            // With the fallback off, every record is re-enabled and the child list is never
            // consulted.
            if (!_featureEnabled)
            {
                await ReenableAsync(sid, cancellationToken);
                reenabledFeatureOff.Add(sid);
                continue;
            }

            // A null list skips the orphan check, so with the fallback on every record is kept; an
            // empty list makes every record orphaned. SIDs match case-insensitively: with
            // configured {S-1-A} and records {s-1-a, S-1-B}, s-1-a is kept and S-1-B is re-enabled
            // as orphaned.
            if (configuredChildSids is not null
                && !configuredChildSids.Contains(sid, StringComparer.OrdinalIgnoreCase))
            {
                await ReenableAsync(sid, cancellationToken);
                reenabledOrphaned.Add(sid);
                continue;
            }

            keptDisabled.Add(sid);
        }

        // The summary is logged only when at least one account was re-enabled, so a run that keeps
        // everything stays silent.
        if (reenabledFeatureOff.Count > 0 || reenabledOrphaned.Count > 0)
        {
            _logger.LogInformation(
                "Account-disable reconcile: re-enabled {FeatureOff} account(s) because the fallback is off, {Orphaned} orphaned account(s); {Kept} left for the normal restore path.",
                reenabledFeatureOff.Count,
                reenabledOrphaned.Count,
                keptDisabled.Count);
        }

        return new AccountDisableReconcileResult(reenabledFeatureOff, reenabledOrphaned, keptDisabled);
    }

    private async Task ReenableAsync(string userSid, CancellationToken cancellationToken)
    {
        // The account is enabled before the store is marked, so if the account call throws, the
        // record remains and the next reconcile tries again. The exception also ends
        // ReconcileAsync, and later records go unprocessed.
        await _userAccountManager.SetAccountEnabledAsync(userSid, true, cancellationToken);
        await _store.MarkEnabledAsync(userSid, cancellationToken);
    }
}
