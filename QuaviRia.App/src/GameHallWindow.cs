using System.Windows;
using QuaviRia.App.Controls;

namespace QuaviRia.App;

/// <summary>
/// A plain window around one Game Hall view, used by the lottery smoke run.
/// </summary>
public sealed class GameHallWindow : Window
{
    private readonly GameHallView _hall;

    public GameHallWindow(Func<string?> accessToken)
    {
        Title = "Game Hall";
        Width = 1280;
        Height = 800;
        _hall = new GameHallView(accessToken);
        Content = _hall;
        Closed += (_, _) => _hall.Dispose();
    }

    public Task RunLocalSmokeAsync() => _hall.RunLocalSmokeAsync();
}
