/*
 * Checks and routes radio requests. RouteRequest runs four checks in a fixed order and returns the
 * first rejection. Otherwise it hands the request to a control dispatcher, and then to a chain of
 * handlers keyed on the action string. If the transmit interlock claimed a radio index and the
 * handler fails, the recorded PTT start time for that radio is cleared. HandleSetXitAsync looks up
 * the target radio, reads a required flag and an optional offset, and converts the radio's command
 * result into a response.
 */
using LORVOLIA.Contracts.Protocol;
using LORVOLIA.Core.Radio;
using Microsoft.Extensions.Logging;
using j = LORVOLIA.Strings;

namespace LORVOLIA.Core.Hub;

public partial class RadioGroup : IAsyncDisposable, IExclusiveControlHost
{
	/// <summary>
	/// Switches the transmit offset of a radio on or off, optionally with a new offset value.
	/// </summary>
	private async Task<ResponseMessage> HandleSetXitAsync(RequestMessage request, CancellationToken cancellationToken)
	{
		IRadioHandler? radio;
		// A missing radio is reported before any parameter is read, so a bad RadioId never
		// produces a validation error.
		if (!TryGetHandler(request.RadioId!, out radio))
			return RadioNotFoundResponse(request);
		// The flag is required: any result other than Success, including an absent parameter, is
		// rejected.
		if (GetParam(request.Params, j.us(-1576714342), out bool enabled) != ParamResult.Success)
			return ValidationError(request, j.us(-1576714342), j.us(-1576714356));
		// The offset is optional, so an absent offset and a malformed offset are handled
		// differently below.
		ParamResult offsetResult = GetParam(request.Params, j.us(-1576701238), out int offset);
		// Only a present but malformed offset is rejected; an absent one falls through.
		if (offsetResult == ParamResult.Invalid)
			return ValidationError(request, j.us(-1576701238), j.us(-1576721642));
		// For example, enabled=true with no offset passes null to the radio, while enabled=true
		// with offset 500 passes 500.
		int? offsetValue = offsetResult == ParamResult.Success ? offset : null;
		_logger.LogDebug(j.us(-1576721390), enabled, offsetValue);
		// TryGetHandler returned true, so the null-forgiving operator on radio holds here.
		CommandResult result = await radio!.SetXitAsync(enabled, offsetValue, cancellationToken);
		return FromCommandResult(request.Id, request.RadioId!, result);
	}

	/// <summary>
	/// Sends a command to the radio and returns the response.
	/// </summary>
	public async Task<ResponseMessage?> RouteRequest(RequestMessage request, CommandCaller caller, CancellationToken cancellationToken)
	{
		ResponseMessage? response;
		// The first non-null response ends routing unchanged, so later checks run only after
		// earlier ones pass, and the interlock check runs last.
		if ((response = ValidateCommandTiming(request)) != null) return response;
		if ((response = ValidateSpecificCommandPermissions(request)) != null) return response;
		if ((response = ValidateCommandPermissions(request, caller)) != null) return response;
		// Besides possibly rejecting, this check may set claimedRadioIndex, which the cleanup at
		// the end depends on.
		if ((response = CheckTxInterlock(request, out string? claimedRadioIndex)) != null) return response;

		// Actions are matched by exact, case-sensitive string equality. An unmatched action yields
		// a failed response whose message ends with the action text.
		string action = request.Action;
		ResponseMessage result;
		// A non-null result from the control dispatcher wins, so its actions take precedence over
		// every comparison in the chain below.
		if (await DispatchControlActionAsync(request, caller, cancellationToken) is { } dispatched)
			result = dispatched;
		else if (action == j.us(-1576719356))
			result = cvk(request);
		else if (action == j.us(-1576719310))
			result = cvl(request);
		else if (action == j.us(-1576719325))
			result = await cvk(request, cancellationToken);
		else if (action == j.us(-1576726260))
			result = await cvl(request, cancellationToken);
		else if (action == j.us(-1576726215))
			result = await cvm(request, cancellationToken);
		else if (action == j.us(-1576725789))
			result = await cvn(request, cancellationToken);
		else if (action == j.us(-1576725866))
			result = await cvp(request, cancellationToken);
		else if (action == j.us(-1576725931))
			result = await cvw(request, cancellationToken);
		else if (action == j.us(-1576725863))
			result = await cvx(request, cancellationToken);
		else if (action == j.us(-1576725876))
			result = await cvy(request, cancellationToken);
		else if (action == j.us(-1576726229))
			result = await cvz(request, cancellationToken);
		else if (action == j.us(-1576725795))
			result = await cwa(request, cancellationToken);
		else if (action == j.us(-1576725897))
			result = await cwb(request, cancellationToken);
		else if (action == j.us(-1576725809))
			result = await cwc(request, cancellationToken);
		else if (action == j.us(-1576725915))
			result = await cwd(request, cancellationToken);
		else if (action == j.us(-1576726011))
			result = await cvo(request, cancellationToken);
		else if (action == j.us(-1576725775))
			result = await cvq(request, cancellationToken);
		else if (action == j.us(-1576726006))
			result = await cvr(request, cancellationToken);
		else if (action == j.us(-1576725825))
			result = await cvs(request, cancellationToken);
		else if (action == j.us(-1576725854))
			result = await cvt(request, cancellationToken);
		else if (action == j.us(-1576725972))
			result = await cvu(request, cancellationToken);
		else if (action == j.us(-1576725995))
			result = await cvv(request, cancellationToken);
		else if (action == j.us(-1576725946))
			result = await cvi(request, cancellationToken);
		else if (action == j.us(-1576725541))
			result = await cvj(request, cancellationToken);
		else if (action == j.us(-1576725511))
			result = cvi(request);
		else if (action == j.us(-1576725612))
			result = cvj(request);
		else if (action == j.us(-1576725620))
			result = await cvi(request, caller, cancellationToken);
		else if (action == j.us(-1576718903))
			result = await cvi(request, caller);
		else if (action == j.us(-1576718896))
			result = fyv(request, caller);
		else
			result = new ResponseMessage
			{
				Id = request.Id,
				Success = false,
				Error = new ErrorInfo
				{
					Code = j.us(-1576718877),
					Message = j.us(-1576718946) + request.Action
				}
			};

		// Only a handler failure clears the PTT start time; a successful result keeps it, and
		// early check rejections return before reaching this cleanup.
		if (claimedRadioIndex != null && !result.Success)
			ClearPttStartTime(claimedRadioIndex);
		// The return type allows null, but this path always returns a response.
		return result;
	}
}
