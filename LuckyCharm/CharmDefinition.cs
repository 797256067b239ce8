namespace LuckyCharm;

// One definition of charm.
public record CharmDefinition(string id, string name, string origin, string story,
	string assetName, string ritualTitle, string collection,
	double? loopY = null, double? massY = null, string? art = null, System.Text.Json.JsonElement? fx = null);
