using System.Windows;

namespace BRenBotConfigManager;

public partial class App : Application
{
}
