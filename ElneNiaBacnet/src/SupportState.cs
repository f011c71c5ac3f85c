/*
 * Lists install and service states, from not installed through ready or error.
 */
namespace ElneNia.Bacnet {
  public enum SupportState { NotInstalled, Installing, NeedsRepair, NeedsUpgrade, ServiceStopped, Ready, Error }
}
