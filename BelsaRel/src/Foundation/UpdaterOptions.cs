/*
 * Holds platform and package names plus callbacks for checks, busy state and restart.
 */
namespace BelsaRel.Foundation;

public sealed record UpdaterOptions(string Platform, string Package, Func<bool> CheckAutomatically, Func<bool> IsBusy, Action Restart);
