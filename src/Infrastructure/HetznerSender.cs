using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using Hostpanel.Sdk.Plugins.Enums;
using Hostpanel.Sdk.Plugins.Http;
using Renrelia.Hostpanel.Plugins.HetznerCloud.Domain;
using Renrelia.Hostpanel.Plugins.HetznerCloud.Domain.Enums;
using Renrelia.Hostpanel.Plugins.HetznerCloud.Domain.Exceptions;
using Renrelia.Hostpanel.Plugins.HetznerCloud.Infrastructure;
using Renrelia.Hostpanel.Plugins.HetznerCloud.Infrastructure.Configuration;
using Renrelia.Hostpanel.Plugins.HetznerCloud.Infrastructure.Dtos;
using Microsoft.Extensions.Logging;

namespace Renrelia.Hostpanel.Plugins.HetznerCloud.Infrastructure;

/// <summary>
/// Runs one request as everything a request is: signed, time-bounded,
/// size-capped and answer-checked — and translates every way it can fail
/// into the plugin's one vocabulary. No business rule
/// lives here.
/// </summary>
internal sealed class HetznerSender
{
    private const string JsonMediaType = "application/json";

    private static readonly JsonSerializerOptions Json = new();

    private readonly HttpClient _client;
    private readonly PluginHttp _http;
    private readonly HetznerEndpoint _endpoint;
    private readonly ILogger _logger;

    public HetznerSender(HttpClient client, HetznerEndpoint endpoint, TimeProvider time, ILogger logger)
    {
        _client = client;
        _http = new PluginHttp(time);
        _endpoint = endpoint;
        _logger = logger;
    }

    /// <summary>
    /// Runs a call whose answer is read and returns what that answer was. A
    /// foreign host, an unreadable or invalid answer, a timeout, an
    /// unreachable platform or a refusal all answer instead.
    /// </summary>
    public async Task<HetznerResult<TWire>> SendAsync<TWire>(HetznerCall call, CancellationToken ct)
        where TWire : class
    {
        // Only known refusals arrive as Failure. Every other problem has already been thrown as a
        // HetznerApiException.
        var exchanged = await ExchangeAsync(call, ct);
        return exchanged.Failure is { } failure
            ? HetznerResult<TWire>.Fail(failure)
            : HetznerResult<TWire>.Accept(Read<TWire>(call, exchanged.Value.Status, exchanged.Value.Text));
    }

    /// <summary>
    /// Runs a change to the platform whose confirmation is nothing the plugin
    /// keeps: what matters is whether the platform refused it.
    /// </summary>
    public async Task<HetznerResult> SendWithoutAnswerAsync(HetznerCall call, CancellationToken ct)
    {
        var exchanged = await ExchangeAsync(call, ct);
        return exchanged.Failure is { } failure
            ? HetznerResult.Fail(failure)
            : HetznerResult.Accept();
    }

    private async Task<HetznerResult<HetznerAnswer>> ExchangeAsync(HetznerCall call, CancellationToken ct)
    {
        using var message = new HttpRequestMessage(call.Method, _endpoint.Resolve(call.Path, call.Query));
        // Request messages are never reused, so the header is set once at creation.
        message.Headers.Authorization = _endpoint.Authorization();
        message.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue(JsonMediaType));
        if (call.Body is { } body)
        {
            // The runtime type is passed so the body's own properties are written, not those of
            // the declared object type.
            message.Content = JsonContent.Create(body, body.GetType(), options: Json);
        }

        try
        {
            // HetznerLimits.Timeout is passed again for the body read below.
            using var answer = await _http.SendAsync(_client, message, HetznerLimits.Timeout, ct);
            // Status and success are taken before the body is read, so a read fault can still
            // report the status.
            var status = (int)answer.StatusCode;
            var succeeded = answer.IsSuccessStatusCode;
            string text;
            try
            {
                // The answer must come from exactly the API's own address.
                PluginHttp.EnsureFinalHost(answer, _endpoint.BaseAddress);
                var read = await _http.ReadBoundedAsync(
                    answer, HetznerLimits.MaxResponseBytes, HetznerLimits.Timeout, ct);
                text = Encoding.UTF8.GetString(read);
            }
            catch (PluginHttpException e)
            {
                // This is not a PluginHttpException, so the outer catch does not translate it a
                // second time.
                throw Translate(call, status, e);
            }

            if (succeeded)
            {
                return HetznerResult<HetznerAnswer>.Accept(new HetznerAnswer(status, text));
            }

            // A known refusal is not unwrapped into an exception. What the
            // platform sent along is matched against known names only and
            // never shown.
            var code = ReadErrorCode(text);
            // Classify gives null for a refusal it does not know. That refusal is thrown with only
            // SafeCode's form of the code.
            return HetznerErrors.Classify(status, code) is { } refusal
                ? Refused(refusal, status, call)
                : throw Unexpected(call, status, HetznerErrors.SafeCode(code));
        }
        catch (PluginHttpException fault)
        {
            // Faults here arose before any answer arrived, so no status is attached.
            throw Translate(call, null, fault);
        }
    }

    /// <summary>Turns a delivered answer into the wire type, or names why it cannot.</summary>
    private static TWire Read<TWire>(HetznerCall call, int status, string text) where TWire : class =>
        TryDeserialize<TWire>(text) ??
        throw new HetznerApiException(HetznerApiProblem.InvalidAnswer, call.Operation, status, "the answer is not the expected JSON");

    private static TWire? TryDeserialize<TWire>(string text) where TWire : class
    {
        try
        {
            // A JSON null literal also yields null, which Read reports as an invalid answer.
            return JsonSerializer.Deserialize<TWire>(text, Json);
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>
    /// Every PluginHttpFault value must be mapped here. An unmapped one throws
    /// InvalidOperationException instead of a HetznerApiException.
    /// </summary>
    private HetznerApiException Translate(HetznerCall call, int? status, PluginHttpException exception) => exception.Fault switch
    {
        PluginHttpFault.TooLarge => Attach(
            HetznerApiProblem.InvalidAnswer, call, status, "the answer is too large to read"),
        PluginHttpFault.ForeignAddress => Attach(
            HetznerApiProblem.ForeignAddress, call, status, "the answer did not come from the API"),
        PluginHttpFault.TimedOut => TimedOut(call, exception),
        PluginHttpFault.Unreachable => Unreachable(call, exception),
        _ => throw new InvalidOperationException("Unknown HTTP fault."),
    };

    private HetznerApiException Unreachable(HetznerCall call, PluginHttpException cause)
    {
        _logger.LogWarning("Hetzner Cloud {Operation} could not reach the platform ({Reason}).", call.Operation, cause.Fault);
        return new HetznerApiException(HetznerApiProblem.Unreachable, call.Operation, "the platform could not be reached");
    }

    private HetznerApiException TimedOut(HetznerCall call, PluginHttpException cause)
    {
        _logger.LogWarning("Hetzner Cloud {Operation} timed out ({Reason}).", call.Operation, cause.Fault);
        return new HetznerApiException(HetznerApiProblem.TimedOut, call.Operation, "the platform did not answer in time");
    }

    private static HetznerApiException Attach(
        HetznerApiProblem problem, HetznerCall call, int? status, string diagnostic) =>
        status is { } code
            ? new HetznerApiException(problem, call.Operation, code, diagnostic)
            : new HetznerApiException(problem, call.Operation, diagnostic);

    private HetznerResult<HetznerAnswer> Refused(HetznerFailure failure, int status, HetznerCall call)
    {
        _logger.LogWarning("Hetzner Cloud {Operation} was refused (HTTP {Status}).", call.Operation, status);
        return HetznerResult<HetznerAnswer>.Fail(failure);
    }

    private static HetznerApiException Unexpected(HetznerCall call, int status, string? code)
    {
        // With no code the detail is just "unexpected answer".
        var detail = code is null ? "unexpected answer" : "unexpected answer (" + code + ")";
        return new HetznerApiException(HetznerErrors.ProblemOf(status), call.Operation, status, detail);
    }

    // The refusal may not be an error envelope at all.
    private static string? ReadErrorCode(string text)
    {
        try
        {
            // A JSON body without an error object also yields null through the null-conditional
            // reads.
            return JsonSerializer.Deserialize<HetznerErrorEnvelopeWire>(text, Json)
                ?.Error?.Code;
        }
        catch (JsonException)
        {
            return null;
        }
    }
}
