/*
 * Converts a player profile to versioned JSON by way of private save records, and keeps the active
 * profile for a session. The codec checks its forward migrations once, at construction, and
 * indexes them by source version. Serialize flattens the profile into those records, stamps the
 * current version, and reads the JSON back before returning it.
 */
using System.Text.Json;
using Valberex.Domain;

namespace Valberex.Application;

public sealed partial class SaveGameCodec
{
	private sealed record SaveData
	{
		public required int Version { get; init; }
		public required EosAvatar Eos { get; init; }
		public required string[] CompletedNodes { get; init; }
		public required CardData[] Cards { get; init; }
		public required WalletData Wallet { get; init; }
		public required GameSettings Settings { get; init; }
		public required Guid[] StarterCardIds { get; init; }
		public required TutorialStep TutorialStep { get; init; }
		/// <summary>
		/// These initializers give the value when a save lacks the field, so older JSON still
		/// yields an empty discovered list, a new journey and the default exploration state.
		/// </summary>
		public string[] DiscoveredCardIds { get; init; } = [];
		public string? PendingCardReveal { get; init; }
		public JourneyState Journey { get; init; } = new();
		public EarthExplorationState Exploration { get; init; } = new(EarthExplorationCatalog.ZoneId, false, null, null, false, null, "arrival", false, null);
	}
	/// <summary>
	/// Each card is stored as just its three ids and the creature level.
	/// </summary>
	private sealed record CardData
	{
		public required Guid CardId { get; init; }
		public required Guid CreatureId { get; init; }
		public required Guid DefinitionId { get; init; }
		public required int Level { get; init; }
	}
	private sealed record WalletData
	{
		public required long Coins { get; init; }
		public required long Crystals { get; init; }
	}
	private readonly ContentCatalog _content;
	private readonly IReadOnlyDictionary<int, ISaveMigration> _migrations;

	public SaveGameCodec(
		ContentCatalog content,
		IEnumerable<ISaveMigration>? migrations = null
	)
	{
		ArgumentNullException.ThrowIfNull(content);
		_content = content;
		var values = migrations?.ToArray() ?? [];
		// Each migration must move strictly forward without passing CurrentVersion: from 1 to 3
		// passes if CurrentVersion is at least 3, while from 2 to 2 is rejected.
		if (values.Any(m => m is null || m.FromVersion < 1 ||
			m.ToVersion <= m.FromVersion || m.ToVersion > CurrentVersion))
			throw new ArgumentException("Invalid forward migration.");
		// A second migration with the same FromVersion makes ToDictionary throw.
		_migrations = values.ToDictionary(m => m.FromVersion);
	}

	public string Serialize(PlayerProfile profile)
	{
		ArgumentNullException.ThrowIfNull(profile);
		var data = new SaveData
		{
			Version = CurrentVersion,
			Eos = profile.Eos,
			CompletedNodes = [.. profile.Campaign.CompletedNodeIds],
			Cards = [.. profile.Cards.Select(c => new CardData
			{
				CardId = c.Card.Id,
				CreatureId = c.Card.Creature.Id,
				DefinitionId = c.DefinitionId,
				Level = c.Card.Creature.Level
			})],
			Wallet = new WalletData { Coins = profile.Wallet.Coins, Crystals = profile.Wallet.Crystals },
			Settings = profile.Settings,
			StarterCardIds = [.. profile.StarterCardIds],
			TutorialStep = profile.TutorialStep,
			DiscoveredCardIds = [.. profile.DiscoveredCardIds],
			PendingCardReveal = profile.PendingCardReveal,
			Journey = profile.Journey,
			Exploration = profile.Exploration
		};
		// The JSON is run back through Deserialize, so any exception it raises stops Serialize
		// from returning the string.
		var json = JsonSerializer.Serialize(data, ContentJson.Options); Deserialize(json);
		return json;
	}
}
public sealed class GameSession
{
	public PlayerProfile Current { get; private set; }

	public GameSession(PlayerProfile profile)
	{
		ArgumentNullException.ThrowIfNull(profile);
		Current = profile;
	}

	public void Replace(PlayerProfile profile)
	{
		ArgumentNullException.ThrowIfNull(profile);
		Current = profile;
	}
}
