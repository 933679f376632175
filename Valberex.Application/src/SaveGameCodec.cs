using System.Text.Json;
using System.Text.Json.Nodes;
using Valberex.Domain;

namespace Valberex.Application;

public sealed partial class SaveGameCodec
{
	private const int CurrentVersion = 1;

	/// <summary>
	/// Reads the version first and walks the registered migrations (keyed by source version) on the
	/// raw JSON; anything not at the current version afterwards is unsupported. Cards are rebuilt from
	/// their content definitions, and the profile constructor re-runs every cross-check.
	/// </summary>
	public PlayerProfile Deserialize(string json)
	{
		var save = JsonNode.Parse(json) as JsonObject ?? throw new FormatException("Save is not a JSON object.");
		var version = save["version"]?.GetValue<int>() ?? throw new FormatException("Missing save version.");
		while (_migrations.TryGetValue(version, out var step))
		{
			save = step.Migrate(save);
			version = step.ToVersion;
			save["version"] = version;
		}
		if (version != CurrentVersion) throw new UnsupportedSaveVersionException(version);
		var data = save.Deserialize<SaveData>(ContentJson.Options) ?? throw new FormatException("Missing save data.");
		var cards = data.Cards.Select(c => new OwnedCard(c.DefinitionId, new BindingCard(c.CardId,
			(_content.Creatures.TryGetValue(c.DefinitionId, out var definition) ? definition
				: throw new FormatException("Unknown card definition: " + c.DefinitionId)).CreateInstance(c.CreatureId, c.Level),
			data.Eos.Id)));
		return new PlayerProfile(data.Eos, CampaignProgress.Restore(data.CompletedNodes),
			new Wallet(data.Wallet.Coins, data.Wallet.Crystals), cards, data.Settings, data.StarterCardIds,
			data.TutorialStep, data.DiscoveredCardIds, data.PendingCardReveal, data.Journey, data.Exploration);
	}
}
