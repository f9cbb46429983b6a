/*
 * Radio lookup, access checks and status reporting for the group. GetRadioStatus reads one
 * snapshot of a radio's state, fills frequency and mode only for a connected, powered-on radio,
 * and then adds follow details from the group's follow links and reconcilers.
 */
using System.Buffers;
using System.Buffers.Binary;
using System.Net;
using System.Net.WebSockets;
using Microsoft.AspNetCore.Http;
using LORVOLIA.Contracts;
using LORVOLIA.Contracts.Configuration;
using LORVOLIA.Contracts.Protocol;
using LORVOLIA.Contracts.Protocol.Management;
using LORVOLIA.Contracts.Radio;
using LORVOLIA.Core.Adapters;
using LORVOLIA.Core.Infrastructure;
using LORVOLIA.Core.Radio;
using LORVOLIA.Core.Services;

namespace LORVOLIA.Core.Hub
{
    public partial class RadioGroup : IAsyncDisposable, IExclusiveControlHost
    {
        private IRadioHandler GetRadioById(string radioId)
        {
            // An unknown id yields null rather than throwing, so callers must check the result.
            if (!TryGetRadioById(radioId, out var handler))
                return null;

            return handler;
        }

        /// <summary>
        /// The decision uses the group's bind address in text form together with the client's
        /// address.
        /// </summary>
        private bool IsRemoteClientAllowed(IPAddress clientAddress) =>
            BindAddresses.AllowsRemoteClient(_bindAddress.ToString(), clientAddress);

        private bool IsUnlocked(IRadioHandler handler) =>
            !IsRadioLocked(handler.RadioId);

        private bool IsReserved(IRadioHandler handler) =>
            IsRadioReserved(handler.RadioId);

        private bool IsAvailable(IRadioHandler handler) =>
            !IsRadioLocked(handler.RadioId);

        private RadioState GetRadioState(IRadioHandler handler) =>
            CopyState(handler.CurrentState);

        // Follow status: a follower reports the radio it follows, a lead lists its followers.
        private RadioStatus GetRadioStatus(IRadioHandler handler)
        {
            // Taking a single snapshot means every check below sees the same values instead of
            // reading live state several times.
            var state = handler.ReadState(s => new StatusSnapshot(s));
            var isConnected = handler.ConnectionState == ConnectionState.Connected;

            var result = new RadioStatus()
            {
                RadioId = handler.RadioId,
                RadioName = handler.RadioName,
                ConnectionState = ResolveConnectionState(handler.ConnectionState, state.IsResponsive),
                LastSeen = isConnected ? state.LastSeen : null,
                BridgeControlledBy = GetBridgeController(handler.RadioId),
            };

            // When the radio is disconnected or powered off, ActiveVfo, Frequency and Mode stay
            // unset.
            if (isConnected && state.IsPowerOn)
            {
                result.ActiveVfo = state.ActiveVfo;
                result.Frequency = ResolveFrequency(handler.RadioId, state.ActiveVfo, state.VfoB_MemoryChannel);
                result.Mode = state.OperateMode;
            }

            // A radio with its own follow link is reported only as a follower, even if others
            // follow it.
            if (_followLinks.TryGetValue(handler.RadioId, out var myLink))
            {
                var follow = new FollowStatus { Role = FollowRole.Follower, LeadingRadioId = myLink.LeadingId };
                // The reconciler, when one exists, adds its own details to the follower status.
                if (_followReconcilers.TryGetValue(handler.RadioId, out var reconciler))
                    reconciler.PopulateStatus(follow);
                result.Follow = follow;
            }
            else
            {
                var siblings = GetSiblingFollowers(handler.RadioId).ToList();
                // With no followers, Follow is left unset, so a standalone radio reports no follow
                // role.
                if (siblings.Count > 0)
                    result.Follow = new FollowStatus { Role = FollowRole.Lead, FollowerRadioIds = siblings };
            }

            return result;
        }
    }
}
