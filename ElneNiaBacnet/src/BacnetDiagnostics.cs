/*
 * Maps the failure codes that agents and services report onto a small set of user-facing
 * categories and messages for the BACnet shell. FailureCode folds aliases into one category each,
 * and sends null or unrecognized codes to AgentSetupFailed. FailureMessage passes its input
 * through FailureCode first, so every alias gets the same text. ConnectionNotice combines a Status
 * snapshot with the shell's own failed attempt into at most two lines: a failure summary shortened
 * by FailureSummary, then one session or reconnect hint built by ReconnectMessage.
 */
using System;

namespace ElneNia.Bacnet
{
    public static class BacnetDiagnostics
    {
        public static string FailureCode(string code)
        {
            // A null code maps to the same catch-all category as an unknown one, so this method
            // never returns null.
            if (code == null) return "AgentSetupFailed";
            // Convert stock agent agentError codes into concise user-safe
            // categories before they reach the shell or structured diagnostics.
            switch (code)
            {
                case "Busy": case "AgentBusy": return "AgentBusy";
                case "Unsupported": case "AgentUnsupported": return "AgentUnsupported";
                // This is already a final category name, so it is returned as is; the other cases
                // below that return code work the same way.
                case "AgentCoreNotReady": return code;
                case "VersionMismatch": case "TransportVersionMismatch": return "TransportVersionMismatch";
                case "TlsIdentityRejected": case "TlsFailure": return "TlsFailure";
                // Capability and pairing timeouts are shown to the user as plain connection
                // timeouts.
                case "ConnectionTimeout": case "CapabilityUnavailable": case "PairingTimeout": return "ConnectionTimeout";
                // HTTP 401 and 403 both become one authorization category, whose message asks the
                // user to sign in again.
                case "Http401": case "Http403": return "AgentAuthorizationFailed";
                case "AgentConnectionFailed": case "HttpOrTlsError": return "AgentConnectionFailed";
                case "BindingOrEndpointError": return code;
                case "LanSubnetChanged":
                case "LanInterfacesUnavailable":
                case "LanInterfaceMissing":
                case "LanInterfaceAmbiguous":
                case "LanPortUnavailable":
                    return code;
                // Any code not listed above falls into AgentSetupFailed, which FailureMessage
                // answers with its generic closing text.
                default: return "AgentSetupFailed";
            }
        }

        public static string FailureMessage(string code)
        {
            // Because the switch runs on the normalized category, raw aliases such as Busy or
            // Http403 get the same text as AgentBusy or AgentAuthorizationFailed.
            switch (FailureCode(code))
            {
                case "AgentBusy":
                    return "The agent already has an active BACnet session (Busy). Close the other session or wait for its lease to expire, then retry.";
                case "AgentUnsupported":
                    return "The agent does not advertise compatible BACnet transport support. Check that BACnet support is installed and enabled.";
                case "AgentCoreNotReady":
                    return "The Windows agent is online, but its remote-management core has not reported Terminal, Files and Console readiness. Restore normal agent capabilities before retrying BACnet.";
                case "TransportVersionMismatch":
                    // The required version in this text comes from Protocol.MeshTransportVersion,
                    // so the message changes whenever that constant does.
                    return "BACnet transport versions do not match. This Router requires protocol v" + Protocol.MeshTransportVersion + "; check the Router, service and agent versions.";
                case "TlsFailure":
                    return "The secure BACnet connection failed TLS validation or negotiation. Check the server identity, certificate, system clock and TLS settings before retrying.";
                case "ConnectionTimeout":
                    return "The BACnet connection timed out waiting for the agent to become ready. Check agent availability and network connectivity, then retry.";
                case "AgentAuthorizationFailed":
                    return "The agent's BACnet tunnel authorization was rejected. Check access and sign in again before retrying.";
                case "AgentConnectionFailed":
                    return "The agent could not establish its secure BACnet tunnel. Check network connectivity and TLS diagnostics, then retry.";
                case "BindingOrEndpointError":
                    return "The agent could not initialize the BACnet endpoint or apply its site settings. Check the interface, UDP port and agent diagnostics, then retry.";
                case "LanSubnetChanged": return "The selected agent interface subnet differs from the saved prefix. Update the profile.";
                case "LanInterfacesUnavailable": return "This agent cannot verify its LAN interfaces. Use an existing BBMD or a compatible stock agent.";
                case "LanInterfaceMissing": return "The selected site LAN IP no longer belongs to this agent. Update the profile.";
                case "LanInterfaceAmbiguous": return "The agent has overlapping LAN interfaces. Select an unambiguous BACnet interface before connecting.";
                case "LanPortUnavailable": return "Direct LAN cannot listen on the site's BACnet UDP port. It may already be in use or blocked by the operating system. Existing applications were left running.";
            }
            // Reached for AgentSetupFailed, which has no case above, and therefore for null and
            // unrecognized codes too.
            return "The agent could not prepare the BACnet endpoint. Check its reported diagnostics and retry.";
        }

        public static string ReconnectMessage(int seconds, bool available)
        {
            // When available is true, seconds is ignored and the user is simply told to retry.
            if (available) return "Click Connect to retry when ready.";
            // With zero or negative seconds no countdown is known, so the user is asked to refresh
            // status; for example, 12 gives "Reconnect available in 12s...", while 0 gives this
            // refresh text.
            if (seconds <= 0) return "Waiting for the service to confirm the previous session is closed. Refresh status, then click Connect to retry.";
            return "Reconnect available in " + seconds + "s. Waiting for the previous session to close or its lease to expire; then click Connect to retry.";
        }

        // Keep distinct facts separate: the service's original failure, the
        // current shell attempt, retained/disconnect phases, and published
        // attachment are not the same thing.
        public static string ConnectionNotice(Status status, string failedAttempt, int waitSeconds)
        {
            // Without a status, only the shell's own attempt can be reported; if there is no
            // attempt either, the notice is an empty string.
            if (status == null)
                return failedAttempt == null ? "" : "Connection attempt failed: " + FailureSummary(failedAttempt);
            var lines = new System.Text.StringBuilder();
            // The failure recorded by the service is preferred, and failedAttempt is used only
            // when the service reported none.
            string originalFailure = !string.IsNullOrEmpty(status.OriginalFailureDetail)
                ? status.OriginalFailureDetail
                : failedAttempt;
            // As a last resort, a Faulted session's detail counts as the failure, unless it starts
            // with "Waiting" (compared without case), so a pending-state detail is not shown as a
            // failure.
            if (string.IsNullOrEmpty(originalFailure) &&
                status.SessionState == "Faulted" &&
                !(status.SessionDetail ?? "").StartsWith("Waiting", StringComparison.OrdinalIgnoreCase))
                originalFailure = status.SessionDetail;
            if (!string.IsNullOrEmpty(originalFailure))
                lines.AppendLine("Connection failed: " + FailureSummary(originalFailure));

            // At most one branch adds a line. An in-use session shows its detail. Otherwise, a
            // ready service with no site transport and no active site that is still waiting,
            // releasing or disconnecting shows a countdown, taken from waitSeconds rather than
            // from status. Otherwise, a known failure with transport available and no active site
            // offers a retry.
            if (status.SessionState == "InUse")
                lines.AppendLine(status.SessionDetail);
            else if (status.State == SupportState.Ready && !status.SiteTransportAvailable && status.ActiveSiteId == null &&
                (status.ReconnectWaitSeconds > 0 || status.SessionCode == "RemoteReleasePending" || status.SessionState == "Disconnecting"))
                lines.AppendLine(ReconnectMessage(waitSeconds, false));
            else if (!string.IsNullOrEmpty(originalFailure) && status.SiteTransportAvailable && status.ActiveSiteId == null)
                lines.AppendLine(ReconnectMessage(0, true));
            // TrimEnd drops the newline left by the last AppendLine; if no line was added, the
            // result is an empty string.
            return lines.ToString().TrimEnd();
        }

        /// <summary>
        /// Only a failure that starts with the fixed discovery text (ordinal, case-sensitive match)
        /// is shortened; any other failure comes back unchanged.
        /// </summary>
        private static string FailureSummary(string failure)
        {
            // The detailed discovery failure is long; show a short reason and
            // the action to take, with the full text left to the details view.
            if (failure.StartsWith("Automatic Direct LAN discovery found no independently verified BACnet/IP link-number report.", StringComparison.Ordinal))
                return "BACnet/IP network number not found. Enter the site's known link number in Edit. See Details.";
            return failure;
        }
    }
}
