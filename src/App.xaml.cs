using System.Windows;

namespace ZenveTro;

public partial class App : Application
{
}
