using System.Windows;

namespace MellaRen;

public partial class App : Application
{
}
