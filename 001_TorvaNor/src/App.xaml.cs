using System.Windows;

namespace TorvaNor;

public partial class App : Application
{
}
