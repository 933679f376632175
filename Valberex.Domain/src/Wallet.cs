/*
 * Tracks non-negative coin and crystal balances that change only through validated credits and
 * all-or-nothing spends.
 */
namespace Valberex.Domain;

/// <summary>Local currency ledger. It intentionally contains no fiat, store or purchase logic.</summary>
public sealed class Wallet
{
    public long Coins { get; private set; }
    public long Crystals { get; private set; }

    public Wallet(long coins = 0, long crystals = 0)
    {
        Coins = Guard.NonNegative(coins, nameof(coins));
        Crystals = Guard.NonNegative(crystals, nameof(crystals));
    }

    public void Credit(long coins = 0, long crystals = 0)
    {
        Guard.NonNegative(coins, nameof(coins)); Guard.NonNegative(crystals, nameof(crystals));
        // Both sums are computed with overflow checking before either is stored, so a failing
        // credit leaves both balances unchanged.
        var nextCoins = checked(Coins + coins); var nextCrystals = checked(Crystals + crystals);
        Coins = nextCoins; Crystals = nextCrystals;
    }

    public bool TrySpend(long coins = 0, long crystals = 0)
    {
        Guard.NonNegative(coins, nameof(coins)); Guard.NonNegative(crystals, nameof(crystals));
        // If either balance is short, nothing is deducted and false is returned.
        if (coins > Coins || crystals > Crystals) return false;
        Coins -= coins; Crystals -= crystals;
        return true;
    }
}
