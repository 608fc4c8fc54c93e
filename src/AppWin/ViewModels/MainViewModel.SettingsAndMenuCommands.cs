/*
 * Declares a partial observable view model that exposes two commands as read-only properties for
 * binding.
 */
using System.Text.Json;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Messaging;
using CommunityToolkit.Mvvm.Input;
using Velopack;
using MaterialDesignThemes.Wpf;

namespace AppWin.ViewModels;

public partial class MainViewModel : ObservableObject
{
    /// <summary>
    /// Being get-only, each command can be assigned only in a constructor or initializer.
    /// </summary>
    public IRelayCommand SaveSettingsBranchCommand {get;}
    public IRelayCommand ToggleNavMenuCommand { get; }
}
