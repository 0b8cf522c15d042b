using System.Text.Json;
using System.Net.Http;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;

namespace Outbreak.Launcher.Desktop;

public partial class MainWindow : Window
{
    enum NextAction { None, Releases, Setup, ChooseIso, Build, Driver }
}
