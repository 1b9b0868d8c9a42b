/*
 * Lets a wizard step reach its host: read the shared KeeperSetupState and Palette, save or reload
 * that state, and move forward, back, to a given step index, or home.
 */
using Microsoft.UI;
using Microsoft.UI.Input;
using Microsoft.UI.Text;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using SolleTor.Keeper.Contracts;
using SolleTor.Keeper.Core;
using SolleTor.Keeper.Windows;
using SolleTor.Keeper.SimpleApp.Ui;

namespace SolleTor.Keeper.SimpleApp.Views;

public interface IWizardHost
{
    KeeperSetupState State { get; }
    Palette Palette { get; }
    void SaveState();
    void ReloadState();
    void Advance();
    void GoBack();
    void GoToStep(int index);
    void FinishToHome();
}
