using System.Text.Json.Nodes;
using Valberex.Application;
using Valberex.Domain;
using Valberex.Infrastructure;

namespace Valberex.Tests.Application;

/// <summary>The game's joins (EosCreationSession): shipped v1.json, JsonSaveGameService on a temp folder, PlayableSession over a loaded profile.</summary>
public sealed class Game : IDisposable
{
    public static readonly string Root = FindRoot();
    public static string Data(string path) => File.ReadAllText(Path.Combine(Root, "Valberex", "data", path));
    public static readonly ContentCatalog Content = ContentJson.Parse(Data("content/v1.json"));
    public static readonly Guid Guardian = Id(1), Lady = Id(2), Salamander = Id(3), Pegasus = Id(4), Cat = Id(5);
    /// <summary>CardCatalogView.Catalog: the two lore files and catalog.json over the content.</summary>
    public static CardPresentationCatalog Catalog() => CardPresentationCatalog.Parse(
        [Data("cards/mythology/cards_pl.json"), Data("cards/spiderweb/cards_pl.json")], Data("cards/catalog.json"), Content);
    static Guid Id(int n) => Guid.Parse($"c0000000-0000-0000-0000-00000000000{n}");

    /// <summary>The shipped Earth guardian (the tutorial and earth-3 bot, first of earth-5's team) cannot beat three starters
    /// however they play: it moves once to their three and every attack of theirs takes at least 4 HP. This copy of v1.json
    /// hardens it so the session's own commands can reach a defeat.</summary>
    public static readonly ContentCatalog Hard = ContentJson.Parse(Harden(Data("content/v1.json")));
    static string Harden(string json)
    {
        var node = JsonNode.Parse(json)!;
        var stats = node["creatures"]!.AsArray().First(c => (string)c!["id"]! == Guardian.ToString())!["baseStats"]!;
        stats["attack"] = 60; stats["defense"] = 60; return node.ToJsonString();
    }

    public readonly string Dir = Directory.CreateTempSubdirectory("valberex-").FullName;
    public string SavePath => Path.Combine(Dir, "saves", "profile-v1.json");
    public readonly JsonSaveGameService Save;
    public Game() => Save = new(SavePath, new SaveGameCodec(Content));
    public void Dispose() => Directory.Delete(Dir, true);

    public static EosAvatar Eos(string name = "Lira") => new(Guid.NewGuid(), name, 1, HairStyle.Style2, OutfitStyle.Violet, AuraStyle.Fire, HairColor.Copper);

    /// <summary>A new PlayableSession over the profile read back from disk, as LoadGame builds it.</summary>
    public PlayableSession Load(ContentCatalog? content = null)
    {
        var loaded = Save.Load();
        Assert.Equal(SaveLoadStatus.Loaded, loaded.Status);
        return new(content ?? Content, new GameSession(loaded.Profile!), Save);
    }

    /// <summary>CommitIdentity's first save, read back.</summary>
    public PlayableSession New()
    {
        Assert.True(Save.Save(PlayerProfile.New(Eos())).Success);
        return Load();
    }

    /// <summary>Lady, Salamander and Pegasus confirmed as StarterSelectionController confirms them, read back.</summary>
    public PlayableSession Start()
    {
        var flow = New();
        foreach (var id in new[] { Lady, Salamander, Pegasus }) Assert.True(flow.ToggleStarter(id));
        Assert.True(flow.ConfirmStarters().Success);
        return Load();
    }

    /// <summary>A started profile with the tutorial finished and the given campaign nodes done, read back.</summary>
    public PlayableSession Atlas(params string[] done)
    {
        var p = Start().Profile;
        Assert.True(Save.Save(new PlayerProfile(p.Eos, CampaignProgress.Restore(done), p.Wallet, p.Cards, p.Settings, p.StarterCardIds, TutorialStep.Complete)).Success);
        return Load();
    }

    public static string Enemy(PlayableSession flow) => flow.Battle!.SideB.Members.First(c => !c.IsKnockedOut).Id;

    /// <summary>Plays basic attacks on the first standing enemy until the battle ends; the session answers each with the bot's turns.</summary>
    public static BattleOutcome Fight(PlayableSession flow)
    {
        for (var i = 0; i < 300 && flow.Battle!.Result.Outcome == BattleOutcome.InProgress; i++)
            Assert.True(flow.Attack(Enemy(flow)).Accepted);
        return flow.Battle!.Result.Outcome;
    }

    static string FindRoot()
    {
        for (var dir = new DirectoryInfo(AppContext.BaseDirectory); dir is not null; dir = dir.Parent)
            if (File.Exists(Path.Combine(dir.FullName, "Valberex.slnx"))) return dir.FullName;
        throw new DirectoryNotFoundException("Valberex.slnx not found above " + AppContext.BaseDirectory);
    }
}
