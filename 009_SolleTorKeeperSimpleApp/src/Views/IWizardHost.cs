/*
 * Contract the wizard views call back into: the shared setup state and palette, saving and
 * reloading that state, moving between steps, and showing named screens.
 */
using SolleTor.Keeper.SimpleApp.Ui;
using SolleTor.Keeper.Windows;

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
    bool IsResumedAsParent { get; }
    void ConfirmSelfAsParent(string currentUserSid);
    void ShowWhoseAccount();
    void ShowWhosParent();
    void ShowSignInAsParent();
    void ContinueFromWelcomeBack();
}
