/*
 * Converts deserialized Hetzner replies into domain servers, plans, images, snapshots, console
 * details, CPU readings and pages of these. The single-item mappers are used by the page mappers,
 * which carry over the next page number and total entry count from the reply's pagination
 * metadata. Servers and consoles are required, so a malformed one throws HetznerApiException with
 * InvalidAnswer. Plans, images and snapshots are optional, so unusable entries map to null and are
 * dropped from their page.
 */
using System.Globalization;
using System.Text.Json;
using Renrelia.Hostpanel.Plugins.HetznerCloud.Domain;
using Renrelia.Hostpanel.Plugins.HetznerCloud.Domain.Enums;
using Renrelia.Hostpanel.Plugins.HetznerCloud.Domain.Exceptions;
using Renrelia.Hostpanel.Plugins.HetznerCloud.Infrastructure.Configuration;
using Renrelia.Hostpanel.Plugins.HetznerCloud.Infrastructure.Dtos;
using Hostpanel.Sdk.Plugins.VirtualServers;

namespace Renrelia.Hostpanel.Plugins.HetznerCloud.Infrastructure;

/// <summary>
/// Turns the Hetzner wire shapes into domain values, working in whole bytes and Hetzner statuses.
/// </summary>
internal static class HetznerWireMapper
{
    /// <summary>
    /// Both validation checks in ToServer throw with this one message, so the caller cannot tell
    /// which field was missing.
    /// </summary>
    private const string MissingServer = "the answer holds a server without an id, a name or a server type";
    /// <summary>
    /// A metric sample must be exactly two elements long, and SampleOf reads its value from the
    /// second element.
    /// </summary>
    private const int ValueIndex = 1;
    private const int SampleLength = 2;

    /// <summary>
    /// Throws on a null wire, an id of zero or less, an empty name, or a missing or unnamed server
    /// type.
    /// </summary>
    public static HetznerServer ToServer(this HetznerServerWire? wire)
    {
        var type = wire?.ServerType;

        if (wire is null || wire.Id <= 0 || string.IsNullOrEmpty(wire.Name))
        {
            throw new HetznerApiException(HetznerApiProblem.InvalidAnswer, MissingServer);
        }

        if (type is null || string.IsNullOrEmpty(type.Name))
        {
            throw new HetznerApiException(HetznerApiProblem.InvalidAnswer, MissingServer);
        }

        // Missing labels become an empty dictionary, so the server never carries null labels.
        var labels = wire.Labels ?? new Dictionary<string, string>();
        return new HetznerServer(
            wire.Id,
            wire.Name,
            HetznerServerStatuses.Parse(wire.Status),
            type.Name,
            labels,
            wire.PublicNet?.Ipv4?.Ip,
            HetznerAddresses.Ipv6From(wire.PublicNet?.Ipv6?.Ip),
            HetznerSizes.ToBytes(type.Memory),
            HetznerSizes.ToBytes(wire.PrimaryDiskSize ?? type.Disk),
            wire.OutgoingTraffic,
            wire.IncludedTraffic,
            !string.IsNullOrEmpty(wire.BackupWindow));
    }

    /// <summary>
    /// A null location skips the price check. With a location, Prices being null gives null !=
    /// true, so that plan is dropped too.
    /// </summary>
    public static VirtualServerPlan? ToPlan(HetznerServerTypeWire wire, string location)
    {
        if (string.IsNullOrEmpty(wire.Name) || wire.IsDeprecated
            || (location is not null && wire.Prices?.Any(price => price.Location == location) != true))
        {
            return null;
        }

        var memory = HetznerSizes.ToBytes(wire.Memory);
        var disk = HetznerSizes.ToBytes(wire.Disk);
        return new VirtualServerPlan(wire.Name, wire.Cores, memory, disk);
    }

    public static VirtualServerImage? ToImage(HetznerImageWire wire)
    {
        if (string.IsNullOrEmpty(wire.Name) || wire.Deprecated is not null)
        {
            return null;
        }

        // A blank description falls back to the image name as the display title.
        var title = string.IsNullOrWhiteSpace(wire.Description) ? wire.Name : wire.Description;
        return new VirtualServerImage(wire.Name, title);
    }

    public static HetznerSnapshot? ToSnapshot(HetznerImageWire wire)
    {
        // A snapshot without a description is skipped, since the description is the only label it
        // carries.
        if (wire.Id <= 0 || string.IsNullOrWhiteSpace(wire.Description))
        {
            return null;
        }

        // An unparsable or missing creation time becomes null rather than failing the whole
        // snapshot.
        var created = DateTimeOffset.TryParse(
            wire.Created, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var value)
            ? value
            : (DateTimeOffset?)null;
        return new HetznerSnapshot(wire.Id, wire.Description, HetznerImageStatuses.Parse(wire.Status), created,
            HetznerSizes.ToBytes(wire.ImageSize));
    }

    public static HetznerConsole ToConsole(this HetznerCommandReplyWire wire)
    {
        var console = HetznerConsole.From(wire.WebSocketAddress, wire.Password);
        // HetznerConsole.From returns null when the address and password do not make a usable
        // console, which is turned into an exception here.
        return console ?? throw new HetznerApiException(HetznerApiProblem.InvalidAnswer, "the answer holds no usable console address");
    }

    public static HetznerReadings ToReadings(this HetznerMetricsReplyWire wire)
    {
        // The newest sample is the last one Hetzner returns; Its value is a number written as text.
        var samples = wire.Metrics?.TimeSeries?.GetValueOrDefault(HetznerSeries.Cpu)?.Values;
        // A missing CPU series or one with no samples yields a null reading instead of throwing.
        var cpu = samples is { Count: > 0 } ? SampleOf(samples[^1]) : null;
        return HetznerReadings.FromCpu(cpu);
    }

    public static HetznerPage<HetznerServer> ToServerPage(this HetznerServersWire wire)
    {
        // Unlike the other page mappers, a single malformed server throws for the whole page
        // instead of being dropped.
        var servers = (wire.Servers ?? []).Select(ToServer).ToList();
        return new HetznerPage<HetznerServer>(servers, wire.Meta?.Pagination?.NextPage, wire.Meta?.Pagination?.TotalEntries);
    }

    public static HetznerPage<VirtualServerPlan> ToPlanPage(this HetznerServerTypesWire wire, string location)
    {
        // OfType removes the nulls that ToPlan returns for filtered-out types.
        var plans = (wire.ServerTypes ?? []).Select(type => ToPlan(type, location)).OfType<VirtualServerPlan>().ToList();
        return new HetznerPage<VirtualServerPlan>(plans, wire.Meta?.Pagination?.NextPage, wire.Meta?.Pagination?.TotalEntries);
    }

    public static HetznerPage<VirtualServerImage> ToImagePage(this HetznerImagesWire wire)
    {
        var images = (wire.Images ?? []).Select(ToImage).OfType<VirtualServerImage>().ToList();
        return new HetznerPage<VirtualServerImage>(images, wire.Meta?.Pagination?.NextPage, wire.Meta?.Pagination?.TotalEntries);
    }

    public static HetznerPage<HetznerSnapshot> ToSnapshotPage(this HetznerImagesWire wire)
    {
        var snapshots = (wire.Images ?? []).Select(ToSnapshot).OfType<HetznerSnapshot>().ToList();
        return new HetznerPage<HetznerSnapshot>(snapshots, wire.Meta?.Pagination?.NextPage, wire.Meta?.Pagination?.TotalEntries);
    }

    /// <summary>
    /// For example, a two-element sample whose second element is the string "12.5" yields 12.5,
    /// while a bare JSON number there, or any other length, yields null.
    /// </summary>
    private static double? SampleOf(List<JsonElement> sample)
        => sample.Count == SampleLength
           && sample[ValueIndex].ValueKind == JsonValueKind.String
           && double.TryParse(sample[ValueIndex].GetString(), NumberStyles.Float, CultureInfo.InvariantCulture, out var value)
            ? value
            : null;
}
