namespace JaltaBex.App.ViewModels;

/// <summary>O que a tela mostra — credenciais, troca de senha obrigatória, recuperação ou o código novo.</summary>
public enum LoginMode { Login, ChangePassword, Recover, ShowRecoveryCode }
