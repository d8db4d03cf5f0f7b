/// <summary>The matchmaking queues.</summary>
public enum GameMode
{
    OneVsOne
}

public static class GameModeExtensions
{
    /// <summary>The name shown to players, e.g. in "Searching for a 1 vs 1 match...".</summary>
    public static string DisplayName(this GameMode mode)
    {
        switch (mode)
        {
            case GameMode.OneVsOne: return "1 vs 1";
            default: return mode.ToString();
        }
    }
}
