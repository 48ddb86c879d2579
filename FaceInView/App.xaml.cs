using System.Windows;

#pragma warning disable IDE0130 // Namespace does not match folder structure
namespace FaceInView;

/// <summary>
/// Interaction logic for App.xaml
/// </summary>
public partial class App : Application
{
}
