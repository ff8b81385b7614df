using System.Windows;

namespace Bedrock_Log_Viewer;

/// <summary>
/// Interaction logic for App.xaml
/// </summary>
public partial class App : Application
{
}
