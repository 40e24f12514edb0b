/*
 * Polls a Hetzner action until it leaves the running state, and raises HetznerApiException on
 * failure, on timeout or on an unreadable answer. WaitAsync first checks the action it was given,
 * so a finished action needs no request. Otherwise it waits one polling interval and re-reads the
 * action by its original id.
 */
using Renrelia.Hostpanel.Plugins.HetznerCloud.Domain;
using Renrelia.Hostpanel.Plugins.HetznerCloud.Domain.Enums;
using Renrelia.Hostpanel.Plugins.HetznerCloud.Domain.Exceptions;
using Renrelia.Hostpanel.Plugins.HetznerCloud.Infrastructure.Configuration;
using Renrelia.Hostpanel.Plugins.HetznerCloud.Infrastructure.Dtos;

namespace Renrelia.Hostpanel.Plugins.HetznerCloud.Infrastructure;

internal sealed class HetznerActionWaiter
{
    private readonly HetznerSender _sender;
    private readonly TimeProvider _time;

    public HetznerActionWaiter(HetznerSender sender, TimeProvider time)
    {
        _sender = sender;
        _time = time;
    }

    public async Task WaitAsync(HetznerActionWire action, CancellationToken ct)
    {
        var current = action;
        var attempt = 0;
        while (true)
        {
            // Any state other than running ends the loop: success returns, and every other state
            // counts as a failure.
            var state = HetznerActionStates.Parse(current.Status);
            if (state != HetznerActionState.Running)
            {
                if (state == HetznerActionState.Success)
                {
                    return;
                }

                // The error code passes through SafeCode, and the message leaves it out when that
                // gives null.
                var code = HetznerErrors.SafeCode(current.Error?.Code);
                var message = code is null ? "the action failed" : $"the action failed ({code})";
                throw new HetznerApiException(HetznerApiProblem.ActionFailed, HetznerOperations.GetAction, message);
            }

            // The limit is checked before each fetch. With a limit of 3, the fourth running state
            // seen (counting the given action) throws.
            if (attempt >= HetznerPolling.MaxAttempts)
            {
                throw new HetznerApiException(
                    HetznerApiProblem.ActionTimedOut, HetznerOperations.GetAction, "the action did not finish in time");
            }

            // The delay runs on the injected TimeProvider, so a fake clock can drive it.
            await Task.Delay(HetznerPolling.Interval, _time, ct);
            var next = await _sender.SendAsync<HetznerCommandReplyWire>(
                HetznerCall.Get(HetznerOperations.GetAction, HetznerPaths.Action(action.Id)), ct);
            if (next.Failure is not null)
            {
                throw new HetznerApiException(HetznerApiProblem.Unexpected, HetznerOperations.GetAction, "the action could not be read");
            }

            current = next.Value.Action ?? throw new HetznerApiException(
                HetznerApiProblem.InvalidAnswer, HetznerOperations.GetAction, "the answer holds no action");
            attempt++;
        }
    }
}
