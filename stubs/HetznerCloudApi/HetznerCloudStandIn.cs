// Stand-in for the Hetzner Cloud API, which can't be reached from here: a plain in-memory
// HttpMessageHandler that answers the requests the plug-in sends, in Hetzner's JSON shapes, with
// state that those requests change. It is not Hetzner's code and commands no machine.
using System.Collections.Specialized;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using System.Web;

namespace HetznerCloudApi;

/// <summary>A plan on offer: its cores, memory and disk in GB, and the locations it is priced at.</summary>
public sealed record ServerType(string Name, int Cores, double MemoryGb, double DiskGb, string[] Locations, bool Deprecated = false);

public sealed class Server
{
    public required long Id { get; init; }
    public required string Name { get; init; }
    public required string Status { get; set; }
    public required ServerType Type { get; set; }
    public required double DiskGb { get; set; }
    public required string Location { get; init; }
    public required Dictionary<string, string> Labels { get; init; }
    public required string Image { get; set; }
    public required string RootPassword { get; set; }
    public long? FirewallId { get; init; }
    public List<long> Networks { get; init; } = [];
    public string? UserData { get; init; }
    public string? BackupWindow { get; set; }

    /// <summary>The CPU load in percent that the metrics report; a caller of the stand-in sets it.</summary>
    public double Load { get; set; }
}

public sealed class Snapshot
{
    public required long Id { get; init; }
    public required string Description { get; init; }
    public required Dictionary<string, string> Labels { get; init; }
    public required string Status { get; set; }
    public required DateTimeOffset Created { get; init; }
    public required double SizeGb { get; init; }
}

public sealed class HetznerCloudStandIn(string token, TimeProvider? time = null) : HttpMessageHandler
{
    public const string Host = "api.hetzner.cloud";

    /// <summary>How long an action runs when nobody reads it back as finished.</summary>
    public static readonly TimeSpan ActionDuration = TimeSpan.FromSeconds(20);

    public static readonly IReadOnlyList<ServerType> Types =
    [
        new("cx11", 1, 2, 20, ["fsn1", "nbg1", "hel1"], Deprecated: true),
        new("cx22", 2, 4, 40, ["fsn1", "nbg1", "hel1"]),
        new("cx32", 4, 8, 80, ["fsn1", "nbg1", "hel1"]),
        new("cx42", 8, 16, 160, ["fsn1", "nbg1"]),
        new("cpx11", 2, 2, 40, ["ash", "hil"]),
    ];

    /// <summary>The system images: name, description, and whether it is deprecated.</summary>
    public static readonly IReadOnlyList<(string Name, string Description, bool Deprecated)> SystemImages =
    [
        ("ubuntu-24.04", "Ubuntu 24.04", false),
        ("debian-12", "Debian 12", false),
        ("rocky-9", "Rocky Linux 9", false),
        ("centos-7", "CentOS 7", true),
    ];

    private readonly TimeProvider _time = time ?? TimeProvider.System;
    private readonly object _gate = new();
    /// <summary>Every action by id; Finish is null once it has finished.</summary>
    private readonly Dictionary<long, (string Command, DateTimeOffset Due, Action? Finish)> _actions = [];
    private long _lastServer;
    private long _lastImage = 100;
    private long _lastAction;

    public SortedDictionary<long, Server> Servers { get; } = [];

    public SortedDictionary<long, Snapshot> Snapshots { get; } = [];

    /// <summary>Every request it was sent, as "METHOD path".</summary>
    public List<string> Requests { get; } = [];

    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
    {
        var uri = request.RequestUri!;
        if (uri.Host != Host)
        {
            throw new HttpRequestException($"No connection could be made to {uri.Host}.");
        }

        var text = request.Content is null ? null : await request.Content.ReadAsStringAsync(ct);
        var body = string.IsNullOrEmpty(text) ? null : JsonNode.Parse(text);
        (int status, JsonNode? json) answer;
        lock (_gate)
        {
            Requests.Add($"{request.Method} {uri.AbsolutePath}");
            answer = request.Headers.Authorization is { Scheme: "Bearer" } auth && auth.Parameter == token
                ? Route(request.Method.Method, uri.AbsolutePath.Split('/', StringSplitOptions.RemoveEmptyEntries),
                    HttpUtility.ParseQueryString(uri.Query), body)
                : Error(401, "unauthorized", "unable to authenticate");
        }

        return new HttpResponseMessage((System.Net.HttpStatusCode)answer.status)
        {
            RequestMessage = request,
            Content = answer.json is null ? null : new StringContent(answer.json.ToJsonString(), Encoding.UTF8, "application/json"),
        };
    }

    private (int, JsonNode?) Route(string method, string[] path, NameValueCollection query, JsonNode? body)
    {
        var now = _time.GetUtcNow();
        // In the real API actions finish on their own; here a pending action finishes only when a
        // later request comes after its due time, or when it is read. Finish runs its callback,
        // and that is when a server's status changes.
        foreach (var id in _actions.Where(pair => pair.Value.Finish is not null && pair.Value.Due <= now).Select(pair => pair.Key).ToList())
        {
            Finish(id);
        }

        return (method, path) switch
        {
            ("GET", ["v1", "servers"]) => Ok(Page("servers", Servers.Values
                .Where(server => query["name"] is not { } name || server.Name == name).Select(Json).ToList(), query)),
            ("POST", ["v1", "servers"]) => Create(body!),
            ("GET", ["v1", "servers", var id]) => OnServer(id, server => Ok(new JsonObject { ["server"] = Json(server) })),
            ("DELETE", ["v1", "servers", var id]) => OnServer(id, server =>
            {
                Servers.Remove(server.Id);
                return Ok(new JsonObject { ["action"] = Start("delete_server", () => { }) });
            }),
            ("POST", ["v1", "servers", var id, "actions", var command]) => OnServer(id, server => Command(server, command, body)),
            ("GET", ["v1", "servers", var id, "metrics"]) => OnServer(id, server => Metrics(server, query)),
            ("GET", ["v1", "actions", var id]) when long.TryParse(id, out var action) && Finish(action) is { } read =>
                Ok(new JsonObject { ["action"] = read }),
            ("GET", ["v1", "server_types"]) => Ok(Page("server_types", Types
                .Where(type => query["name"] is not { } name || type.Name == name).Select(TypeJson).ToList(), query)),
            ("GET", ["v1", "images"]) => Ok(Page("images", Images(query), query)),
            ("DELETE", ["v1", "images", var id]) when long.TryParse(id, out var image) && Snapshots.Remove(image) => (204, null),
            _ => Error(404, "not_found", "resource not found"),
        };
    }

    private (int, JsonNode?) Create(JsonNode body)
    {
        var name = (string)body["name"]!;
        var type = Types.FirstOrDefault(type => type.Name == (string?)body["server_type"]);
        var location = (string?)body["location"] ?? "fsn1";
        if (Servers.Values.Any(server => server.Name == name))
        {
            return Error(409, "uniqueness_error", "server name is already used");
        }

        if (type is null || type.Deprecated || !type.Locations.Contains(location) || ResolveImage((string?)body["image"]) is not { } image)
        {
            return Error(422, "invalid_input", "invalid input in fields 'server_type', 'location' or 'image'");
        }

        var server = new Server
        {
            Id = ++_lastServer,
            Name = name,
            Status = "initializing",
            Type = type,
            DiskGb = type.DiskGb,
            Location = location,
            Labels = LabelsOf(body),
            Image = image,
            RootPassword = Secret(),
            FirewallId = (long?)body["firewalls"]?[0]?["firewall"],
            Networks = body["networks"]?.AsArray().Select(network => (long)network!).ToList() ?? [],
            UserData = (string?)body["user_data"],
        };
        Servers.Add(server.Id, server);
        var created = Start("create_server", () => server.Status = "off");
        var next = body["start_after_create"] is JsonValue start && (bool)start
            ? new JsonArray(Start("start_server", () => server.Status = "running"))
            : [];
        return Ok(new JsonObject
        {
            ["server"] = Json(server), ["action"] = created, ["next_actions"] = next, ["root_password"] = server.RootPassword,
        });
    }

    private (int, JsonNode?) Command(Server server, string command, JsonNode? body)
    {
        var reply = new JsonObject();
        switch (command)
        {
            case "poweron":
                server.Status = "starting";
                reply["action"] = Start("start_server", () => server.Status = "running");
                break;
            case "poweroff":
                server.Status = "stopping";
                reply["action"] = Start("stop_server", () => server.Status = "off");
                break;
            case "reboot":
                reply["action"] = Start("reboot_server", () => server.Status = "running");
                break;
            case "change_type":
                var type = Types.FirstOrDefault(type => type.Name == (string?)body?["server_type"]);
                if (type is null || type.Deprecated || !type.Locations.Contains(server.Location))
                {
                    return Error(422, "invalid_input", "invalid input in field 'server_type'");
                }

                if (server.Status != "off")
                {
                    return Error(422, "server_not_stopped", "the server must be powered off");
                }

                server.Type = type;
                server.DiskGb = (bool?)body?["upgrade_disk"] == true ? Math.Max(server.DiskGb, type.DiskGb) : server.DiskGb;
                reply["action"] = Start("change_server_type", () => { });
                break;
            case "rebuild":
                if (ResolveImage((string?)body?["image"]) is not { } image)
                {
                    return Error(422, "invalid_input", "invalid input in field 'image'");
                }

                var before = server.Status;
                server.Status = "rebuilding";
                server.Image = image;
                server.RootPassword = Secret();
                reply["action"] = Start("rebuild_server", () => server.Status = before);
                reply["root_password"] = server.RootPassword;
                break;
            case "reset_password":
                server.RootPassword = Secret();
                reply["action"] = Start("reset_password", () => { });
                reply["root_password"] = server.RootPassword;
                break;
            case "request_console":
                reply["action"] = Start("request_console", () => { });
                reply["wss_url"] = $"wss://web-console.{Host}/?server_id={server.Id}&token={Secret()}";
                reply["password"] = Secret();
                break;
            case "create_image":
                var snapshot = new Snapshot
                {
                    Id = ++_lastImage,
                    Description = (string?)body?["description"] ?? "",
                    Labels = LabelsOf(body),
                    Status = "creating",
                    Created = _time.GetUtcNow(),
                    SizeGb = server.DiskGb,
                };
                Snapshots.Add(snapshot.Id, snapshot);
                reply["image"] = SnapshotJson(snapshot);
                reply["action"] = Start("create_image", () => snapshot.Status = "available");
                break;
            case "enable_backup":
                server.BackupWindow = "22-02";
                reply["action"] = Start("enable_backup", () => { });
                break;
            default:
                return Error(404, "not_found", "no such action");
        }

        return Ok(reply);
    }

    private (int, JsonNode?) Metrics(Server server, NameValueCollection query)
    {
        // Only "cpu" is accepted, while the real API also serves disk and network metrics; the
        // step is always 60, and every sample is the same Load value.
        if (query["type"] != "cpu" || !DateTimeOffset.TryParse(query["start"], CultureInfo.InvariantCulture, out var start)
            || !DateTimeOffset.TryParse(query["end"], CultureInfo.InvariantCulture, out var end) || end < start)
        {
            return Error(422, "invalid_input", "invalid input in fields 'type', 'start' or 'end'");
        }

        var samples = new JsonArray();
        for (var at = start; at <= end; at += TimeSpan.FromMinutes(1))
        {
            samples.Add(new JsonArray(at.ToUnixTimeSeconds(), server.Load.ToString(CultureInfo.InvariantCulture)));
        }

        return Ok(new JsonObject
        {
            ["metrics"] = new JsonObject
            {
                ["start"] = query["start"], ["end"] = query["end"], ["step"] = 60,
                ["time_series"] = new JsonObject { ["cpu"] = new JsonObject { ["values"] = samples } },
            },
        });
    }

    private List<JsonNode> Images(NameValueCollection query)
    {
        var system = SystemImages.Select(image => (Type: "system", Status: "available", Name: (string?)image.Name,
            Labels: new Dictionary<string, string>(), Json: (Func<JsonNode>)(() => SystemJson(image))));
        var snapshots = Snapshots.Values.Select(snapshot => (Type: "snapshot", snapshot.Status, Name: (string?)null,
            snapshot.Labels, Json: (Func<JsonNode>)(() => SnapshotJson(snapshot))));
        // Only one exact key=value pair is understood, where the real API also accepts forms such
        // as key!=value or a bare key; a bare key matches nothing here.
        var selector = query["label_selector"]?.Split('=', 2);
        return system.Concat(snapshots)
            .Where(image => query["type"] is not { } type || image.Type == type)
            .Where(image => query["status"] is not { } status || image.Status == status)
            .Where(image => query["name"] is not { } name || image.Name == name)
            .Where(image => selector is null || (image.Labels.TryGetValue(selector[0], out var value) && value == selector.ElementAtOrDefault(1)))
            .Select(image => image.Json())
            .ToList();
    }

    /// <summary>A system image's name, or a snapshot's id as text; null when neither exists.</summary>
    private string? ResolveImage(string? image) =>
        SystemImages.Any(system => system.Name == image) || (long.TryParse(image, out var id) && Snapshots.ContainsKey(id))
            ? image
            : null;

    private (int, JsonNode?) OnServer(string id, Func<Server, (int, JsonNode?)> run) =>
        long.TryParse(id, out var key) && Servers.TryGetValue(key, out var server)
            ? run(server)
            : Error(404, "not_found", "server not found");

    private JsonNode Start(string command, Action finish)
    {
        var id = ++_lastAction;
        _actions.Add(id, (command, _time.GetUtcNow() + ActionDuration, finish));
        return ActionJson(id, command, "running");
    }

    /// <summary>Ends a running action, as it reads once it has finished; null for an unknown id.</summary>
    private JsonNode? Finish(long id)
    {
        if (!_actions.TryGetValue(id, out var action))
        {
            return null;
        }

        action.Finish?.Invoke();
        _actions[id] = action with { Finish = null };
        return ActionJson(id, action.Command, "success");
    }

    private static JsonObject ActionJson(long id, string command, string status) =>
        new() { ["id"] = id, ["command"] = command, ["status"] = status, ["error"] = null };

    private static JsonObject Page(string key, List<JsonNode> all, NameValueCollection query)
    {
        var page = int.TryParse(query["page"], out var number) && number > 0 ? number : 1;
        var perPage = int.TryParse(query["per_page"], out var size) && size > 0 ? Math.Min(size, 50) : 25;
        return new JsonObject
        {
            [key] = new JsonArray(all.Skip((page - 1) * perPage).Take(perPage).ToArray()),
            ["meta"] = new JsonObject
            {
                ["pagination"] = new JsonObject
                {
                    ["page"] = page, ["per_page"] = perPage,
                    ["next_page"] = page * perPage < all.Count ? page + 1 : null, ["total_entries"] = all.Count,
                },
            },
        };
    }

    /// <summary>
    /// Addresses here are made from the id in documentation ranges, and outgoing traffic is always
    /// 0, unlike the real API, which reports assigned addresses and measured traffic.
    /// </summary>
    private static JsonNode Json(Server server) => new JsonObject
    {
        ["id"] = server.Id,
        ["name"] = server.Name,
        ["status"] = server.Status,
        ["labels"] = Labels(server.Labels),
        ["server_type"] = TypeJson(server.Type),
        ["datacenter"] = new JsonObject { ["location"] = new JsonObject { ["name"] = server.Location } },
        ["public_net"] = new JsonObject
        {
            ["ipv4"] = new JsonObject { ["ip"] = $"203.0.113.{server.Id % 256}" },
            ["ipv6"] = new JsonObject { ["ip"] = $"2001:db8:{server.Id:x}::/64" },
        },
        ["primary_disk_size"] = server.DiskGb,
        ["outgoing_traffic"] = 0,
        ["included_traffic"] = 20L * 1024 * 1024 * 1024 * 1024,
        ["backup_window"] = server.BackupWindow,
    };

    private static JsonNode TypeJson(ServerType type) => new JsonObject
    {
        ["name"] = type.Name,
        ["cores"] = type.Cores,
        ["memory"] = type.MemoryGb,
        ["disk"] = type.DiskGb,
        ["prices"] = new JsonArray(type.Locations.Select(location => (JsonNode)new JsonObject { ["location"] = location }).ToArray()),
        ["deprecation"] = type.Deprecated ? new JsonObject { ["unavailable_after"] = "2025-01-01T00:00:00+00:00" } : null,
    };

    private static JsonNode SystemJson((string Name, string Description, bool Deprecated) image) => new JsonObject
    {
        ["id"] = SystemImages.ToList().IndexOf(image) + 1,
        ["type"] = "system",
        ["status"] = "available",
        ["name"] = image.Name,
        ["description"] = image.Description,
        ["deprecated"] = image.Deprecated ? "2024-06-30T00:00:00+00:00" : null,
    };

    private static JsonNode SnapshotJson(Snapshot snapshot) => new JsonObject
    {
        ["id"] = snapshot.Id,
        ["type"] = "snapshot",
        ["status"] = snapshot.Status,
        ["name"] = null,
        ["description"] = snapshot.Description,
        ["created"] = snapshot.Created.ToString("yyyy-MM-ddTHH:mm:sszzz", CultureInfo.InvariantCulture),
        ["image_size"] = snapshot.Status == "available" ? snapshot.SizeGb : null,
        ["labels"] = Labels(snapshot.Labels),
        ["deprecated"] = null,
    };

    private static Dictionary<string, string> LabelsOf(JsonNode? body) =>
        body?["labels"]?.AsObject().ToDictionary(pair => pair.Key, pair => (string)pair.Value!) ?? [];

    private static JsonObject Labels(Dictionary<string, string> labels) =>
        new(labels.Select(pair => KeyValuePair.Create(pair.Key, (JsonNode?)pair.Value)));

    private static string Secret() => RandomNumberGenerator.GetString("abcdefghijkmnpqrstuvwxyzABCDEFGHJKLMNPQRSTUVWXYZ23456789", 20);

    private static (int, JsonNode?) Ok(JsonNode json) => (200, json);

    private static (int, JsonNode?) Error(int status, string code, string message) =>
        (status, new JsonObject { ["error"] = new JsonObject { ["code"] = code, ["message"] = message } });
}
