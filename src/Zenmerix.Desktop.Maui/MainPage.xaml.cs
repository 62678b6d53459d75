/*
 * Root content page for the main window, built from its XAML layout.
 */
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;

namespace Zenmerix.Desktop.Maui;

public partial class MainPage : ContentPage
{
    public MainPage()
    {
        InitializeComponent();
    }
}
