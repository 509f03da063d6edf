/*
 * Holds the one modal route the app should show (onboarding, the auth gate, an upgrade message or
 * none) and notifies subscribers on every change. Each Show method and Dismiss replaces the state
 * with a new immutable ModalState and raises ModalStateChanged, even when the route is unchanged.
 */
using System;

namespace AFOQTTBASPrep.Services;

public sealed class AuthGateManager
{
    public static AuthGateManager Instance => Singleton.Value;

    private static readonly Lazy<AuthGateManager> Singleton = new(() => new AuthGateManager());

    public enum ModalRoute
    {
        None,
        Onboarding,
        AuthGate,
        UpgradeMessage,
    }

    /// <summary>
    /// Immutable snapshot; IsDismissLocked is set for onboarding and the auth gate, and cleared for
    /// the upgrade message and None.
    /// </summary>
    public sealed class ModalState
    {
        public ModalRoute Route { get; }
        public bool IsDismissLocked { get; }

        public ModalState(ModalRoute route, bool isDismissLocked)
        {
            Route = route;
            IsDismissLocked = isDismissLocked;
        }

        public bool IsVisible => Route != ModalRoute.None;
    }

    public event Action<ModalState>? ModalStateChanged;

    private AuthGateManager()
    {
        
    }

    private ModalState _currentState = new(ModalRoute.None, isDismissLocked: false);

    public ModalState CurrentState => _currentState;

    public bool IsModalVisible => CurrentState.IsVisible;

    
    public void ShowOnboarding()
    {
        SetState(new ModalState(ModalRoute.Onboarding, isDismissLocked: true));
    }

    
    public void ShowAuthGate()
    {
        SetState(new ModalState(ModalRoute.AuthGate, isDismissLocked: true));
    }

    
    public void ShowUpgradeMessage()
    {
        SetState(new ModalState(ModalRoute.UpgradeMessage, isDismissLocked: false));
    }

    
    public void Dismiss()
    {
        SetState(new ModalState(ModalRoute.None, isDismissLocked: false));
    }

    private void SetState(ModalState next)
    {
        _currentState = next;
        try
        {
            // The new state is already stored, and handler exceptions are caught, so a failing
            // subscriber never reaches the caller of a Show or Dismiss method.
            ModalStateChanged?.Invoke(next);
        }
        catch (Exception)
        {
            
        }
    }
}
