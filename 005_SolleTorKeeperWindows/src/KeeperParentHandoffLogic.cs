using SolleTor.Keeper.Contracts;

namespace SolleTor.Keeper.Windows;

/// <summary>
/// Pure, testable helpers for moving the parent off the newly-created kid
/// account. The kid Windows account can't be the parent's login, so the parent
/// gets her own account (a brand-new one, or one that already exists on the
/// machine) before anything is demoted. Kept free of WinForms, LocalUserManager
/// and the scheduled-task client so each piece can be verified in isolation.
/// </summary>
public static class KeeperParentHandoffLogic
{
    /// <summary>
    /// The elevation task the wizard drops while the parent's sign-in is still
    /// pending. It runs as the parent (interactive logon) at highest available,
    /// so their next login opens Keeper already elevated.
    /// </summary>
    public const string HandoffTaskName = @"\SolleTor\SolleTor Keeper Setup Handoff";

    /// <summary>Default name offered for a brand-new parent account.</summary>
    public const string DefaultParentAccountName = "Parent";

    /// <summary>Command-line switch that starts setup over from an empty slate.</summary>
    public const string StartOverArgument = "--start-over";

    /// <summary>Command-line switch that hands a parent-promotion payload to Keeper.</summary>
    public const string PromoteParentArgument = "--promote-parent";

    /// <summary>
    /// First RID reserved for ordinary (non-built-in) Windows accounts. Anything
    /// below it is a well-known system account (Administrator, Guest,
    /// DefaultAccount, WDAGUtilityAccount, ...) and is never
    /// offered as a parent account candidate.
    /// </summary>
    private const uint FirstNonBuiltInRid = 1000u;

    /// <summary>Windows' own SAM-name length cap for a local account.</summary>
    private const int MaxSamUserNameLength = 20;

    /// <summary>
    /// These are checked in addition to control characters and a trailing period; a match rejects
    /// the name before the reserved and duplicate checks run.
    /// </summary>
    private static readonly char[] InvalidSamCharacters =
        ['"', '/', '\\', '[', ']', ':', ';', '|', '=', ',', '+', '*', '?', '<', '>', '@'];

    /// <summary>
    /// Compared case-insensitively against the trimmed name, so "Guest " or "GUEST" is rejected
    /// just the same.
    /// </summary>
    private static readonly string[] ReservedAccountNames =
    [
        "administrator",
        "guest",
        "defaultaccount",
        "wdagutilityaccount",
        "system",
        "local service",
        "network service",
    ];

    /// <summary>
    /// Service accounts that can live in the ordinary (non-built-in) RID range
    /// but are never a person.
    /// </summary>
    private static readonly string[] ServiceAccountNames =
    [
        "sshd",
        "wdagutilityaccount",
        "wsiaccount",
    ];

    /// <summary>
    /// The command-line tail that tells the running, elevated Keeper to adopt a
    /// parent-promotion payload written to disk.
    /// </summary>
    /// <param name="payloadPath">The absolute payload path to adopt.</param>
    /// <returns>The exact argument string: <c>--promote-parent "&lt;path&gt;"</c>.</returns>
    public static string BuildPromoteParentArguments(string payloadPath)
        => $"{PromoteParentArgument} \"{payloadPath}\"";

    /// <param name="args">The process's own command line.</param>
    /// <returns>The quoted payload path handed to <c>--promote-parent</c>, or <c>null</c>.</returns>
    public static string? TryGetPromoteParentPayloadPath(string[] args)
    {
        // The loop stops one short of the end because the switch needs a following value; a
        // trailing "--promote-parent" with nothing after it yields null.
        for (var index = 0; index < args.Length - 1; index++)
        {
            // The first switch followed by a non-blank value wins; a switch followed by a blank
            // value is skipped and the scan continues.
            if (string.Equals(args[index], PromoteParentArgument, StringComparison.OrdinalIgnoreCase)
                && !string.IsNullOrWhiteSpace(args[index + 1]))
            {
                // Returned as the shell split it, with quotes already removed by argument parsing
                // and no trimming or path check here.
                return args[index + 1];
            }
        }

        return null;
    }

    /// <param name="account">The candidate about to become the parent account.</param>
    /// <returns><c>true</c> when a password must be typed before it can be promoted.</returns>
    /// <summary>
    /// True when <paramref name="account"/> is a local account with a blank
    /// password, so setup needs a typed password to set before promoting it.
    /// Microsoft/Entra accounts never need one here.
    /// </summary>
    public static bool NeedsPasswordToPromote(ExistingAccountCandidate account)
    {
        // Microsoft/Entra accounts short-circuit to false even when HasBlankPassword is set.
        ArgumentNullException.ThrowIfNull(account);
        return !account.IsMicrosoftOrEntra && account.HasBlankPassword;
    }

    /// <summary>
    /// Validates a brand-new parent account the family is about to create. The
    /// flow always sets the new account's password, so it must be non-blank and
    /// the two entries must match; the name itself must be a legal, unique Windows
    /// local-account name.
    /// </summary>
    /// <param name="userName">The Windows sign-in name the family typed.</param>
    /// <param name="password">The password typed.</param>
    /// <param name="confirmPassword">The confirmation must match <paramref name="password"/>.</param>
    /// <param name="existingUserNames">User names already present on the machine.</param>
    /// <returns>A user-facing message describing why the form is not valid; <c>null</c> when it is.</returns>
    public static string? ValidateNewParentAccount(
        string? userName,
        string? password,
        string? confirmPassword,
        IEnumerable<string> existingUserNames)
    {
        // Trimming happens first, so the length cap, trailing-period rule and duplicate check all
        // apply to the trimmed form; a 22-character name with two spaces of padding passes at 20.
        var trimmed = (userName ?? string.Empty).Trim();

        if (string.IsNullOrWhiteSpace(trimmed))
        {
            return "Enter a name for the parent account.";
        }

        if (trimmed.Length > MaxSamUserNameLength)
        {
            return $"Account name must be {MaxSamUserNameLength} characters or fewer.";
        }

        if (trimmed.EndsWith('.'))
        {
            return "Account name can't end with a period.";
        }

        // Control characters are rejected alongside the explicit list, so a tab or newline inside
        // the name fails here too.
        if (trimmed.IndexOfAny(InvalidSamCharacters) >= 0 || trimmed.Any(char.IsControl))
        {
            return @"Account name contains a character Windows doesn't allow.";
        }

        if (ReservedAccountNames.Contains(trimmed, StringComparer.OrdinalIgnoreCase))
        {
            return $"'{trimmed}' is reserved by Windows. Pick a different name.";
        }

        // Existing names are trimmed and compared case-insensitively, and null entries never
        // match; a null collection throws here.
        if (existingUserNames.Any(existing =>
                string.Equals(existing?.Trim(), trimmed, StringComparison.OrdinalIgnoreCase)))
        {
            return $"An account named '{trimmed}' already exists on this PC. Pick a different name or choose it below.";
        }

        // Password checks run last, so a bad name is reported before a bad password.
        return ValidateRequiredPassword(password, confirmPassword);
    }

    /// <summary>
    /// A selected existing account is only a valid parent when it is enabled. A
    /// password is required only when <see cref="NeedsPasswordToPromote"/> says
    /// so; otherwise the selection is accepted as it is.
    /// </summary>
    /// <param name="selected">The account the family chose as the parent, or <c>null</c>.</param>
    /// <param name="password">Typed password; accounts that need it require a non-blank, matching value.</param>
    /// <param name="confirmPassword">The confirmation, checked only when <paramref name="password"/> is required.</param>
    /// <returns>A user-facing message, or <c>null</c> when the selection is usable.</returns>
    public static string? ValidateExistingParentAccount(
        ExistingAccountCandidate? selected,
        string? password,
        string? confirmPassword)
    {
        // A candidate without a SID cannot be bound to anything, so it counts as no selection at
        // all.
        if (selected is null || string.IsNullOrWhiteSpace(selected.Sid))
        {
            return "Pick an account to use as the parent account.";
        }

        if (!selected.IsEnabled)
        {
            return $@"'{selected.UserName}' is disabled and can't be used as the parent account.";
        }

        // When no password is needed, whatever was typed is ignored, even a mismatched pair.
        if (!NeedsPasswordToPromote(selected))
        {
            return null;
        }

        return ValidateRequiredPassword(password, confirmPassword);
    }

    /// <summary>
    /// Requires a non-blank password for the parent account, typed the same way
    /// twice.
    /// </summary>
    /// <param name="password">Typed password (must be non-blank and match).</param>
    /// <param name="confirmPassword">Confirmation; compared to <paramref name="password"/>.</param>
    /// <returns>A user-facing message, or <c>null</c> when the pair is usable.</returns>
    public static string? ValidateRequiredPassword(string? password, string? confirmPassword)
    {
        // Whitespace-only counts as blank, but a non-blank password is compared as typed, with no
        // trimming.
        if (string.IsNullOrWhiteSpace(password))
        {
            return "Enter a password for the parent account. An administrator account can't have a blank password.";
        }

        // Ordinal comparison, so a difference in case alone is a mismatch.
        if (!string.Equals(password, confirmPassword, StringComparison.Ordinal))
        {
            return "The two passwords don't match.";
        }

        return null;
    }

    /// <param name="accounts">Candidates discovered on the machine.</param>
    /// <param name="currentKidSid">The account being prepared as the kid; never eligible as the parent.</param>
    /// <returns>Usable parent candidates, administrators first, then by name (case-insensitive).</returns>
    /// <summary>
    /// Keeps only the candidates that can actually receive a parent rights grant:
    /// enabled, not the account being prepared as the kid, and not one of the
    /// well-known system/default accounts. Administrators sort first, then by
    /// name, case-insensitively.
    /// </summary>
    public static IReadOnlyList<ExistingAccountCandidate> FilterEligibleExistingParentAccounts(
        IEnumerable<ExistingAccountCandidate> accounts,
        string? currentKidSid)
    {
        ArgumentNullException.ThrowIfNull(accounts);

        var kidSid = (currentKidSid ?? string.Empty).Trim();
        // Duplicates are detected on the trimmed SID, case-insensitively; the first occurrence in
        // input order is kept.
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var eligible = new List<ExistingAccountCandidate>();

        foreach (var account in accounts)
        {
            if (account is null)
            {
                continue;
            }

            if (!account.IsEnabled)
            {
                continue;
            }

            if (account.IsBuiltIn)
            {
                continue;
            }

            if (string.IsNullOrWhiteSpace(account.Sid) || string.IsNullOrWhiteSpace(account.UserName))
            {
                continue;
            }

            var sid = account.Sid.Trim();

            // An empty kid SID excludes nobody, rather than matching a candidate with an empty
            // SID.
            if (kidSid.Length > 0 && string.Equals(sid, kidSid, StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            // This runs even though IsBuiltIn was already checked, catching well-known RIDs and
            // service names the flag may not mark.
            if (IsBuiltInOrServiceAccount(account.UserName, sid))
            {
                continue;
            }

            if (!seen.Add(sid))
            {
                continue;
            }

            eligible.Add(account);
        }

        // True sorts before false under OrderByDescending, so administrators come first; equal
        // names keep input order.
        return eligible
            .OrderByDescending(a => a.IsAdministrator)
            .ThenBy(a => a.UserName, StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    /// <returns><c>true</c> for well-known system/default accounts that must never surface as a parent candidate.</returns>
    /// <summary>
    /// True for well-known Windows system/default accounts that can never be a
    /// real person and must never surface as a parent candidate. Matches by the
    /// well-known RID (below 1000), a blank name, a known service-account name,
    /// the reserved <c>codexsandbox*</c> prefix, or a numeric
    /// <c>DefaultUser&lt;digit&gt;</c> account.
    /// </summary>
    public static bool IsBuiltInOrServiceAccount(string? userName, string? sid)
    {
        // A SID whose last segment is not a number yields no RID and falls through to the name
        // checks; "S-1-5-21-...-500" stops here with 500.
        if (TryReadRid(sid, out var rid) && rid < FirstNonBuiltInRid)
        {
            // Well-known system accounts live below the first ordinary RID.
            return true;
        }

        var resolvedName = (userName ?? string.Empty).Trim();
        if (resolvedName.Length == 0)
        {
            return true;
        }

        if (ServiceAccountNames.Contains(resolvedName, StringComparer.OrdinalIgnoreCase))
        {
            return true;
        }

        if (resolvedName.StartsWith("codexsandbox", StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        // "DefaultUser" alone or "DefaultUserX" does not match; only digits after the prefix do,
        // e.g. "defaultuser12".
        if (resolvedName.StartsWith("defaultuser", StringComparison.OrdinalIgnoreCase)
            && resolvedName.Length > "defaultuser".Length
            && resolvedName["defaultuser".Length..].All(char.IsDigit))
        {
            // Windows reserves DefaultUser0, DefaultUser1, ... as account names,
            // so match the reserved prefix too.
            return true;
        }

        return false;
    }

    /// <summary>
    /// Decides whether the setup flow is resuming a self-promotion: setup has
    /// not completed, and the current account is both the one that confirmed
    /// "yes, I'm the admin" and the recorded parent. In that case the wizard
    /// must drop straight into the ceremony rather than re-running the
    /// create-or-choose page.
    /// </summary>
    /// <param name="state">Persisted setup state.</param>
    /// <param name="currentSid">SID of the account running this process.</param>
    /// <param name="alreadyPaired">
    /// True when setup already finished once and this is just a later sign-in;
    /// those routes are handled elsewhere and must not be hijacked here.
    /// </param>
    /// <returns><c>true</c> when the wizard should resume the parent ceremony directly.</returns>
    public static bool IsResumedSelfPromotion(KeeperSetupState state, string? currentSid, bool alreadyPaired)
    {
        // All five conditions must hold; the SID comparisons do not trim, unlike the handoff check
        // below.
        return !alreadyPaired
            && state.CompletedAtUtc is null
            && !string.IsNullOrWhiteSpace(currentSid)
            && string.Equals(state.ConfirmedSelfAdminSid, currentSid, StringComparison.OrdinalIgnoreCase)
            && string.Equals(state.ParentWindowsSid, currentSid, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>True when a live cross-user handoff targets <paramref name="currentParentSid"/>.</summary>
    public static bool IsHandoffActiveForParent(KeeperParentHandoffState? handoff, string? currentParentSid)
        => handoff is not null
            && handoff.IsPending
            && !string.IsNullOrWhiteSpace(currentParentSid)
            && string.Equals(handoff.ParentSid, currentParentSid.Trim(), StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Decides which current administrators start out approved in the wizard.
    /// The parent running setup is always approved. When a saved approval list
    /// exists it decides for everyone else; otherwise every administrator is
    /// approved except the kid of a live handoff for this parent.
    /// </summary>
    public static HashSet<string> ResolveInitialApprovedAdminSids(
        IReadOnlyList<LocalAccountInfo> adminMembers,
        string? currentParentSid,
        IReadOnlyList<string> savedApprovedAdminSids,
        KeeperParentHandoffState? handoff)
    {
        var approved = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Any non-empty saved list, even one naming only unrelated SIDs, replaces the default of
        // approving everyone.
        var hasSavedApprovals = savedApprovedAdminSids.Count > 0;
        var handoffActive = IsHandoffActiveForParent(handoff, currentParentSid);
        // The null-forgiving dereference is covered by IsHandoffActiveForParent returning false
        // for a null handoff.
        var handoffKidSid = handoffActive ? handoff!.KidSid : string.Empty;

        foreach (var member in adminMembers)
        {
            if (string.IsNullOrWhiteSpace(member.Sid))
            {
                continue;
            }

            bool isApproved;
            // The parent check comes before the saved list, so the parent stays approved even when
            // the list leaves them out.
            if (!string.IsNullOrWhiteSpace(currentParentSid)
                && string.Equals(member.Sid, currentParentSid, StringComparison.OrdinalIgnoreCase))
            {
                isApproved = true;
            }
            else if (hasSavedApprovals)
            {
                isApproved = savedApprovedAdminSids.Contains(member.Sid, StringComparer.OrdinalIgnoreCase);
            }
            else if (handoffActive
                && !string.IsNullOrWhiteSpace(handoffKidSid)
                && string.Equals(member.Sid, handoffKidSid, StringComparison.OrdinalIgnoreCase))
            {
                isApproved = false;
            }
            else
            {
                isApproved = true;
            }

            if (isApproved)
            {
                approved.Add(member.Sid);
            }
        }

        // Added even when the parent is not among the admin members, so the result always contains
        // a non-blank parent SID.
        if (!string.IsNullOrWhiteSpace(currentParentSid))
        {
            approved.Add(currentParentSid);
        }

        return approved;
    }

    /// <summary>
    /// Destructive start-over: clears the pending handoff and the whole
    /// SID-bound approval state so the wizard re-enters the create-or-choose
    /// gate from a genuinely empty slate.
    /// </summary>
    public static void ClearHandoffForStartOver(KeeperSetupState state)
    {
        ArgumentNullException.ThrowIfNull(state);
        state.ParentHandoff = null;
        state.ConfirmedSelfAdminSid = string.Empty;
        state.ParentWindowsSid = string.Empty;
        state.ParentWindowsUserName = string.Empty;
        state.ApprovedAdminSids = [];
        state.RemovedAdminSids = [];
        // The step name must match what the wizard treats as its first page.
        state.WizardStep = "welcome";
    }

    /// <summary>
    /// Removes stale setup authority when the on-disk state blob disagrees with
    /// the tamper-evident handoff registry (for example after <c>--start-over</c>
    /// or a crash that only scrubbed one store).
    /// </summary>
    public static void ReconcileLoadedStateWithRegistry(
        KeeperSetupState state,
        KeeperParentHandoffState? activeRegistryHandoff,
        DateTimeOffset nowUtc)
    {
        ArgumentNullException.ThrowIfNull(state);

        // A pending registry handoff wins over whatever the state blob held, and the rest of the
        // state is left untouched.
        if (activeRegistryHandoff is not null && activeRegistryHandoff.IsPending)
        {
            state.ParentHandoff = activeRegistryHandoff;
            state.ParentWindowsSid = activeRegistryHandoff.ParentSid;
            state.ParentWindowsUserName = activeRegistryHandoff.ParentUserName;
            return;
        }

        var mirrored = state.ParentHandoff;
        // Only a mirrored handoff older than the lease is cleared; a younger one with no registry
        // entry is kept as is.
        if (mirrored?.IsPending == true
            && nowUtc - mirrored.CreatedAtUtc >= KeeperSetupHandoffRegistryStore.DefaultLeaseDuration)
        {
            // This wipes all SID-bound approval state, not just the handoff.
            ClearHandoffForStartOver(state);
        }
    }

    /// <summary>
    /// Every admin SID the wizard may need to demote at finish: the handoff kid
    /// and every removed admin, minus the account currently running setup, the
    /// parent and any approved admin (which must survive).
    /// </summary>
    public static IReadOnlyList<string> CollectDemotedSidsToSignOut(KeeperSetupState state, string? currentUserSid)
    {
        ArgumentNullException.ThrowIfNull(state);

        // Protected SIDs are trimmed, so a padded entry still shields the matching target.
        var protectedSids = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        if (!string.IsNullOrWhiteSpace(currentUserSid))
        {
            protectedSids.Add(currentUserSid.Trim());
        }

        if (!string.IsNullOrWhiteSpace(state.ParentWindowsSid))
        {
            protectedSids.Add(state.ParentWindowsSid.Trim());
        }

        foreach (var sid in state.ApprovedAdminSids)
        {
            if (!string.IsNullOrWhiteSpace(sid))
            {
                protectedSids.Add(sid.Trim());
            }
        }

        var targets = new List<string>();
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        void Consider(string? sid)
        {
            var trimmed = sid?.Trim();
            // A protected SID is dropped even when it is also the handoff kid or a removed admin.
            if (string.IsNullOrWhiteSpace(trimmed) || protectedSids.Contains(trimmed))
            {
                return;
            }

            if (seen.Add(trimmed))
            {
                targets.Add(trimmed);
            }
        }

        // The handoff kid is considered whether or not the handoff is still pending, and comes
        // first in the result.
        if (state.ParentHandoff is { } handoff)
        {
            Consider(handoff.KidSid);
        }

        foreach (var sid in state.RemovedAdminSids)
        {
            Consider(sid);
        }

        return targets;
    }

    /// <summary>
    /// Builds the scheduled-task definition (Task Scheduler 1.2 schema) that
    /// raises SolleTor Keeper for the pending parent. It runs the Keeper
    /// executable as the named parent user at logon with a HighestAvailable run
    /// level. <paramref name="parentSid"/> and the executable path are XML-escaped.
    /// </summary>
    /// <param name="parentSid">SID of the parent account; bound as the trigger and principal user.</param>
    /// <param name="executablePath">Absolute path to the Keeper executable to launch.</param>
    /// <param name="workingDirectory">
    /// Working directory for the launched Keeper process. Defaults to the
    /// executable's own directory.
    /// </param>
    public static string BuildLogonTaskXml(string parentSid, string executablePath, string? workingDirectory = null)
    {
        if (string.IsNullOrWhiteSpace(parentSid))
        {
            throw new ArgumentException("Parent SID is required.", nameof(parentSid));
        }

        if (string.IsNullOrWhiteSpace(executablePath))
        {
            throw new ArgumentException("Executable path is required.", nameof(executablePath));
        }

        var normalizedExe = executablePath.Trim();
        // The SID is used both as the logon trigger user and as the principal, so the task fires
        // and runs only for that account.
        var escapedSid = System.Security.SecurityElement.Escape(parentSid.Trim());
        var escapedExe = System.Security.SecurityElement.Escape(normalizedExe);
        var escapedWorkingDirectory = System.Security.SecurityElement.Escape(
            string.IsNullOrWhiteSpace(workingDirectory) ? ExtractParentDirectory(normalizedExe) : workingDirectory.Trim());

        var sb = new System.Text.StringBuilder();
        // The declaration says UTF-16; callers must hand this to Task Scheduler as a string or
        // UTF-16 text, not as UTF-8 bytes.
        sb.AppendLine("<?xml version=\"1.0\" encoding=\"UTF-16\"?>");
        sb.AppendLine("<Task version=\"1.2\" xmlns=\"http://schemas.microsoft.com/windows/2004/02/mit/task\">");
        sb.AppendLine("  <RegistrationInfo>");
        sb.AppendLine("    <Author>SolleTor</Author>");
        sb.AppendLine("    <Description>Opens SolleTor Keeper elevated when the parent signs in to finish setup.</Description>");
        sb.AppendLine($"    <URI>{System.Security.SecurityElement.Escape(HandoffTaskName)}</URI>");
        sb.AppendLine("  </RegistrationInfo>");
        sb.AppendLine("  <Triggers>");
        sb.AppendLine("    <LogonTrigger>");
        sb.AppendLine("      <Enabled>true</Enabled>");
        sb.AppendLine("      <Delay>PT5S</Delay>");
        sb.AppendLine($"      <UserId>{escapedSid}</UserId>");
        sb.AppendLine("    </LogonTrigger>");
        sb.AppendLine("  </Triggers>");
        sb.AppendLine("  <Principals>");
        sb.AppendLine("    <Principal id=\"Author\">");
        sb.AppendLine($"      <UserId>{escapedSid}</UserId>");
        sb.AppendLine("      <LogonType>InteractiveToken</LogonType>");
        sb.AppendLine("      <RunLevel>HighestAvailable</RunLevel>");
        sb.AppendLine("    </Principal>");
        sb.AppendLine("  </Principals>");
        sb.AppendLine("  <Settings>");
        // IgnoreNew keeps a second logon from starting another instance while one is running.
        sb.AppendLine("    <MultipleInstancesPolicy>IgnoreNew</MultipleInstancesPolicy>");
        sb.AppendLine("    <DisallowStartIfOnBatteries>false</DisallowStartIfOnBatteries>");
        sb.AppendLine("    <StopIfGoingOnBatteries>false</StopIfGoingOnBatteries>");
        sb.AppendLine("    <AllowHardTerminate>true</AllowHardTerminate>");
        sb.AppendLine("    <StartWhenAvailable>false</StartWhenAvailable>");
        sb.AppendLine("    <RunOnlyIfNetworkAvailable>false</RunOnlyIfNetworkAvailable>");
        sb.AppendLine("    <AllowStartOnDemand>true</AllowStartOnDemand>");
        sb.AppendLine("    <Enabled>true</Enabled>");
        sb.AppendLine("    <Hidden>false</Hidden>");
        sb.AppendLine("    <RunOnlyIfIdle>false</RunOnlyIfIdle>");
        sb.AppendLine("    <WakeToRun>false</WakeToRun>");
        // PT0S means no execution time limit, so the elevated setup window is not stopped by the
        // scheduler.
        sb.AppendLine("    <ExecutionTimeLimit>PT0S</ExecutionTimeLimit>");
        sb.AppendLine("    <Priority>7</Priority>");
        sb.AppendLine("  </Settings>");
        sb.AppendLine("  <Actions Context=\"Author\">");
        sb.AppendLine("    <Exec>");
        // The element is embedded with a bare "\n" rather than the line ending AppendLine uses;
        // XML whitespace makes either acceptable.
        sb.AppendLine($"      <Command>{escapedExe}</Command>{(string.IsNullOrWhiteSpace(escapedWorkingDirectory) ? string.Empty : $"\n      <WorkingDirectory>{escapedWorkingDirectory}</WorkingDirectory>")}");
        sb.AppendLine("    </Exec>");
        sb.AppendLine("  </Actions>");
        sb.AppendLine("</Task>");
        return sb.ToString();
    }

    /// <summary>
    /// Picks the Windows account the wizard should pre-select as the kid during
    /// the parent ceremony. While a handoff is pending the kid is the handoff's
    /// recorded kid account rather than whichever account happens to be listed
    /// first. Once the kid is approved as an admin or is the parent, the
    /// ordinary first-eligible default applies. When the kid account is not
    /// found enabled and non-built-in on the machine, an entry is built from the
    /// handoff's recorded name and SID.
    /// </summary>
    /// <param name="localUsers">Users currently enumerated on the machine.</param>
    /// <param name="state">Persisted setup state.</param>
    /// <returns>A usable LocalAccountInfo for the kid, or <c>null</c> to fall back to the first eligible account.</returns>
    private static LocalAccountInfo? ResolveHandoffKidForPicker(
        IReadOnlyList<LocalUserAccount> localUsers,
        KeeperSetupState state)
    {
        var handoff = state.ParentHandoff;
        if (handoff is null || !handoff.IsPending)
        {
            return null;
        }

        // A kid already approved as admin or made the parent is no longer treated as the kid, so
        // the picker default falls back.
        if (state.ApprovedAdminSids.Contains(handoff.KidSid, StringComparer.OrdinalIgnoreCase)
            || string.Equals(state.ParentWindowsSid, handoff.KidSid, StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }

        var live = localUsers.FirstOrDefault(u =>
            u.IsEnabled
            && !u.IsBuiltIn
            && string.Equals(u.Sid, handoff.KidSid, StringComparison.OrdinalIgnoreCase));

        if (live is null)
        {
            // When the account is missing, disabled or built-in, the recorded name and SID still
            // keep the kid selectable.
            return new LocalAccountInfo(handoff.KidUserName, handoff.KidSid);
        }

        return new LocalAccountInfo(live.UserName, live.Sid);
    }

    /// <summary>
    /// Builds the eligible kid roster for the setup picker. Puts the pending
    /// handoff kid from <see cref="KeeperSetupState.ParentHandoff"/> first, then
    /// enabled, non-built-in accounts; administrators are only offered once
    /// they are listed as removed admins.
    /// </summary>
    public static List<LocalAccountInfo> BuildEligibleKidAccounts(
        IReadOnlyList<LocalUserAccount> localUsers,
        KeeperSetupState state)
    {
        ArgumentNullException.ThrowIfNull(localUsers);
        ArgumentNullException.ThrowIfNull(state);

        var accounts = new List<LocalAccountInfo>();
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        var preferred = ResolveHandoffKidForPicker(localUsers, state);
        // The preferred kid bypasses the administrator filter below, since it is added before that
        // check.
        if (preferred is not null && seen.Add(preferred.Sid))
        {
            accounts.Add(preferred);
        }

        var removedAdminSids = new HashSet<string>(
            state.RemovedAdminSids.Where(sid => !string.IsNullOrWhiteSpace(sid)).Select(sid => sid.Trim()),
            StringComparer.OrdinalIgnoreCase);

        foreach (var user in localUsers)
        {
            if (!user.IsEnabled || user.IsBuiltIn || string.IsNullOrWhiteSpace(user.Sid))
            {
                continue;
            }

            // Administrators only become kid candidates once they are listed as removed admins.
            if (user.IsAdministrator && !removedAdminSids.Contains(user.Sid))
            {
                continue;
            }

            if (!seen.Add(user.Sid))
            {
                continue;
            }

            accounts.Add(new LocalAccountInfo(user.UserName, user.Sid));
        }

        return accounts;
    }

    /// <summary>
    /// The starting list of children for the wizard: the existing children when
    /// there are any, otherwise the roster prefill, with the pending handoff kid
    /// added in front when it is eligible and not listed yet.
    /// </summary>
    public static List<KeeperSetupChildIntent> BuildInitialChildIntents(
        IReadOnlyList<KeeperSetupChildIntent> existingChildren,
        IReadOnlyList<KeeperRemoteChildSummary> roster,
        IReadOnlyList<LocalAccountInfo> eligibleAccounts,
        KeeperSetupState state,
        int maxChildren)
    {
        ArgumentNullException.ThrowIfNull(existingChildren);
        ArgumentNullException.ThrowIfNull(roster);
        ArgumentNullException.ThrowIfNull(eligibleAccounts);
        ArgumentNullException.ThrowIfNull(state);

        if (existingChildren.Count > 0)
        {
            // Existing children take priority over the roster and the handoff kid is not added to
            // them.
            return existingChildren.Take(maxChildren).ToList();
        }

        // Grouping guards against duplicate SIDs, which ToDictionary would otherwise throw on; the
        // first name wins.
        var usernameBySid = eligibleAccounts
            .GroupBy(a => a.Sid, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g.First().UserName, StringComparer.OrdinalIgnoreCase);

        var intents = KeeperSetupPrefill.FromRoster(roster, usernameBySid, maxChildren);

        if (IsHandoffKidEligible(state, eligibleAccounts))
        {
            var handoff = state.ParentHandoff!;
            var alreadyListed = intents.Any(c =>
                string.Equals(c.WindowsSid, handoff.KidSid, StringComparison.OrdinalIgnoreCase));
            if (!alreadyListed)
            {
                var rosterMatch = roster.FirstOrDefault(r =>
                    string.Equals(r.PrimaryPlatformId, handoff.KidSid, StringComparison.OrdinalIgnoreCase));
                var nickname = !string.IsNullOrWhiteSpace(rosterMatch?.DisplayName)
                    ? rosterMatch!.DisplayName
                    : handoff.KidUserName;
                var userName = usernameBySid.TryGetValue(handoff.KidSid, out var resolved)
                    ? resolved
                    : handoff.KidUserName;

                // Inserted at the front, so the final Take keeps the handoff kid and drops a
                // roster entry when the list is full.
                intents.Insert(0, new KeeperSetupChildIntent
                {
                    Nickname = nickname,
                    WindowsUserName = userName,
                    WindowsSid = handoff.KidSid,
                    CreateNewWindowsAccount = false,
                    ChildId = rosterMatch?.Id ?? string.Empty,
                    WebMonitoring = rosterMatch is null
                        ? "sites"
                        : KeeperWebMonitoring.Normalize(rosterMatch.WebMonitoring)
                });
            }
        }

        return intents.Take(maxChildren).ToList();
    }

    /// <summary>
    /// True when the deferred kid can appear in the picker (pending handoff,
    /// not approved admin or current parent, and present among the eligible
    /// accounts).
    /// </summary>
    public static bool IsHandoffKidEligible(
        KeeperSetupState state,
        IReadOnlyList<LocalAccountInfo> eligibleAccounts)
    {
        var handoff = state.ParentHandoff;
        if (handoff is null || !handoff.IsPending)
        {
            return false;
        }

        if (state.ApprovedAdminSids.Contains(handoff.KidSid, StringComparer.OrdinalIgnoreCase)
            || string.Equals(state.ParentWindowsSid, handoff.KidSid, StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        return eligibleAccounts.Any(a =>
            string.Equals(a.Sid, handoff.KidSid, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Builds the pending parent handoff recorded right before the wizard
    /// demotes the kid account. <paramref name="parentSid"/> is whichever
    /// account the parent ceremony selected, while
    /// <paramref name="kidSid"/>/<paramref name="kidUserName"/> identify the
    /// account being demoted.
    /// </summary>
    public static KeeperParentHandoffState CreatePendingHandoff(
        string parentSid,
        string parentUserName,
        string kidSid,
        string kidUserName,
        bool createdParentAccount,
        bool setParentPassword)
        => new()
        {
            ParentSid = parentSid.Trim(),
            ParentUserName = parentUserName.Trim(),
            KidSid = kidSid.Trim(),
            KidUserName = kidUserName.Trim(),
            CreatedParentAccount = createdParentAccount,
            SetParentPassword = setParentPassword,
            CreatedAtUtc = DateTimeOffset.UtcNow,
            CompletedAtUtc = null
        };

    private static string ExtractParentDirectory(string path)
    {
        var separatorIndex = path.LastIndexOfAny(['\\', '/']);
        // A separator at index 0 also yields empty, so "\\app.exe" gets no working directory.
        return separatorIndex <= 0 ? string.Empty : path[..separatorIndex];
    }

    private static bool TryReadRid(string? sid, out uint rid)
    {
        rid = 0;
        if (string.IsNullOrWhiteSpace(sid))
        {
            return false;
        }

        var separatorIndex = sid.LastIndexOf('-');
        // Only the text after the last dash is parsed; a SID with no dash fails unless the whole
        // string is a number.
        return separatorIndex >= 0 && uint.TryParse(sid[(separatorIndex + 1)..], out rid);
    }

}
