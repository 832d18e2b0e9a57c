// Stand-in for the part of App that the WinUI XAML compiler generates from App.xaml. That compiler
// runs on Windows only; off Windows the csproj compiles this file instead, and App.xaml is loaded
// at run time.
namespace LanreTia;

public partial class App
{
    public void InitializeComponent()
        => Microsoft.UI.Xaml.Application.LoadComponent(this, new System.Uri("ms-appx:///App.xaml"));
}
