using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;

namespace RunThat.Engine;

/// <summary>
/// The build's record of each typed connection's tables and columns
/// (<c>&lt;script&gt;.schema.json</c>). It is committed with the script so its
/// build opens no database, and taken again at will with <c>runthat db model</c>.
/// </summary>
public sealed record SchemaSnapshot
{
	public const int CurrentVersion = 1;

	private static readonly JsonSerializerOptions Json = new()
	{
		WriteIndented = true,
		PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
		DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingDefault,
		Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
		Converters = { new JsonStringEnumConverter(JsonNamingPolicy.CamelCase, allowIntegerValues: true) },
	};

	private static readonly JsonSerializerOptions CompactJson = new()
	{
		Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping
	};

	public int Version { get; init; } = CurrentVersion;

	public SortedDictionary<string, SnapshotConnection> Connections { get; init; } =
		new(StringComparer.OrdinalIgnoreCase);

	/// <summary>
	/// The snapshot a script is built against: beside it as name.schema.json.
	/// </summary>
	public static string PathFor(string scriptPath) =>
		Path.ChangeExtension(Path.GetFullPath(scriptPath), ".schema.json");

	public static SchemaSnapshot Parse(string json, string displayName)
	{
		SchemaSnapshot snapshot;
		try
		{
			snapshot = JsonSerializer.Deserialize<SchemaSnapshot>(json, Json)!;
		}
		catch (JsonException error)
		{
			throw new RunThatException(
				$"{displayName} isn't a valid schema snapshot ({error.Message}). Take it again with `runthat db model`.");
		}

		// Deserialize returns null for the JSON literal null, which the null-forgiving operator
		// above does not guard against.
		if (snapshot is null)
		{
			throw new RunThatException($"{displayName} is empty. Take it again with `runthat db model`.");
		}

		// Any other version is refused, older ones included; nothing here migrates a snapshot.
		if (snapshot.Version != CurrentVersion)
		{
			throw new RunThatException(
				$"{displayName} is a version {snapshot.Version} schema snapshot, and this runthat reads version {CurrentVersion}. Update runthat, or take the snapshot again.");
		}

		// The deserialized dictionary comes without the case-insensitive
		// comparer, so rebuild it with one.
		return snapshot with
		{
			Connections = new SortedDictionary<string, SnapshotConnection>(
				snapshot.Connections,
				StringComparer.OrdinalIgnoreCase)
		};
	}

	/// <summary>
	/// Writes one connection's model into the script's sibling snapshot,
	/// keeping the other connections' entries. The write goes through a
	/// temporary file; an unparseable snapshot refuses rather than being
	/// clobbered, an existing entry keeps the spelling already there, and a
	/// null model drops the entry, the file going when the last one does.
	/// </summary>
	public static string SaveConnection(string scriptPath, string connection, SnapshotConnection? model)
	{
		var path = PathFor(scriptPath);
		var snapshot = File.Exists(path)
			? Parse(File.ReadAllText(path), Path.GetFileName(path))
			: new SchemaSnapshot();

		// A case-insensitive match reuses the stored key, so "Main" stays "Main" when saved as
		// "main" and the file diff shows only the model change.
		var key = snapshot.Connections.Keys.FirstOrDefault(k =>
			string.Equals(k, connection, StringComparison.OrdinalIgnoreCase)) ?? connection;
		if (model is null)
		{
			// Removing a key that is not there does nothing, so dropping an unknown connection
			// still reaches the empty check below.
			snapshot.Connections.Remove(key);
		}
		else
		{
			snapshot.Connections[key] = model;
		}

		// An empty snapshot is deleted rather than written as an empty object; File.Delete does
		// nothing when the file does not exist.
		if (snapshot.Connections.Count == 0)
		{
			File.Delete(path);
			return path;
		}

		// The unique temporary name next to the target keeps the move on one volume, and the
		// overwrite replaces the old file only after the full text is written.
		var tmp = $"{path}.{Guid.NewGuid():N}.tmp";
		File.WriteAllText(tmp, snapshot.ToJson());
		File.Move(tmp, path, overwrite: true);
		return path;
	}

	public string ToJson()
	{
		var builder = new StringBuilder();
		// Serialization goes through a node tree so the custom writer can lay out column and
		// foreign-key rows one per line.
		Write(JsonSerializer.SerializeToNode(this, Json)!, "", builder);
		return builder.Append('\n').ToString();
	}

	private static void Write(JsonNode node, string indent, StringBuilder output)
	{
		var nested = indent + "  ";
		switch (node)
		{
			case JsonObject obj:
				output.Append("{\n");
				var i = 0;
				foreach (var (name, child) in obj)
				{
					output.Append(nested).Append(JsonSerializer.Serialize(name, CompactJson)).Append(": ");
					// Column rows read as tiny composite values, one each.
					if (name is "columns" or "foreignKeys" && child is JsonArray inline)
					{
						output.Append("[\n");
						for (var j = 0; j < inline.Count; j++)
						{
							output.Append(nested).Append("  ").Append(inline[j]?.ToJsonString(CompactJson))
								.Append(j < inline.Count - 1 ? ",\n" : "\n");
						}

						output.Append(nested).Append(']');
					}
					else
					{
						Write(child!, nested, output);
					}

					// Commas go between members only, so the last member ends with a newline and
					// no trailing comma.
					output.Append(++i < obj.Count ? ",\n" : "\n");
				}

				output.Append(indent).Append('}');
				break;

			case JsonArray arr:
				output.Append("[\n");
				for (var j = 0; j < arr.Count; j++)
				{
					output.Append(nested);
					Write(arr[j]!, nested, output);
					output.Append(j < arr.Count - 1 ? ",\n" : "\n");
				}

				output.Append(indent).Append(']');
				break;

			default:
				output.Append(node?.ToJsonString(CompactJson) ?? "null");
				break;
		}
	}
}

/// <summary>One connection's slice of a schema snapshot — what was open when it was taken.</summary>
public sealed record SnapshotConnection(
	string Provider,
	string? ServerVersion,
	string? Schema,
	IReadOnlyList<SnapshotTable> Tables);
