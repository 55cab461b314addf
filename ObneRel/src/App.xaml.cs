using System.Windows;

namespace ObneRel;

/// <summary>The WPF application object; <see cref="Program.Main"/> creates it and <see cref="AppHost"/> runs the app.</summary>
public partial class App : Application
{
}
