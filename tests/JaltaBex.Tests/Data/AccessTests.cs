using JaltaBex.Core.Access;
using JaltaBex.Core.Entities;
using JaltaBex.Data;
using JaltaBex.Tests.Support;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace JaltaBex.Tests.Data;

public class AccessTests
{
    /// <summary>
    /// No lugar do DpapiAccessGuard que App.BuildHost registra: o DPAPI é do Windows e recusa aqui, então o
    /// arquivo de proteção fica na memória. O resto do serviço é o do programa.
    /// </summary>
    sealed class MemoryGuard : IAccessGuard
    {
        public AccessGuardData? Data;
        public AccessGuardRead Read() => new(Data is null ? AccessGuardReadStatus.Missing : AccessGuardReadStatus.Ok, Data);
        public void Write(AccessGuardData data) => Data = data;
        public void Delete() => Data = null;
    }

    static TestDb Register(TestDb t, MemoryGuard guard)
    {
        // Como em App.BuildHost, com o guarda de teste.
        t.Services.AddSingleton<IAccessGuard>(guard);
        t.Services.AddSingleton(sp => new AccessService(sp.GetRequiredService<IDbContextFactory<AuditorDbContext>>(), sp.GetRequiredService<IAccessGuard>()));
        t.Services.AddSingleton(sp => new AccessSessionManager(sp.GetRequiredService<AccessService>()));
        return t;
    }

    [Fact]
    public async Task Login_users_roles_lockout_recovery_and_events()
    {
        var guard = new MemoryGuard();
        await using var t = Register(await TestDb.CreateAsync(), guard);
        var access = t.Get<AccessService>();
        var sessions = t.Get<AccessSessionManager>();

        // Sem login: sessão ilimitada.
        await sessions.InitializeAsync();
        Assert.False(sessions.LoginRequired);
        Assert.Same(AccessSession.Unrestricted, sessions.Current);

        var first = await access.EnableLoginAsync("Ana Admin", "ana", "senha-forte-1");
        Assert.True(guard.Data!.LoginEnabled);
        var admin = first.Session!;
        await sessions.InitializeAsync();
        Assert.True(sessions.IsLocked);
        Assert.Null(sessions.Current);

        // Perfil próprio com uma permissão e um usuário nele.
        var roleId = await access.SaveRoleAsync(admin, null, "Locutor", [Permissions.LiveView]);
        var bia = await access.CreateUserAsync(admin, "Bia", "bia", "senha-da-bia", roleId);
        Assert.True(bia.MustChangePassword);
        Assert.Contains(await access.GetRolesAsync(), r => r.Name == "Locutor" && r.UserCount == 1 && r.Permissions.SequenceEqual([Permissions.LiveView]));

        // Login certo (em minúsculas/maiúsculas diferentes) pede troca de senha; depois abre a sessão com a permissão do perfil.
        var ok = await sessions.LoginAsync("BIA", "senha-da-bia");
        Assert.True(ok.Ok);
        Assert.Same(ok.Session, sessions.PendingPasswordChange);
        await sessions.CompletePasswordChangeAsync("senha-da-bia", "nova-senha-bia");
        Assert.False(sessions.IsLocked);
        Assert.True(sessions.Can(Permissions.LiveView));
        Assert.False(sessions.Can(Permissions.UsersManage));
        await Assert.ThrowsAsync<AccessDeniedException>(() => access.CreateUserAsync(sessions.Current!, "X", "xxx", "senha-forte-1", roleId));

        // Senha errada: mensagem genérica; na 5ª seguida, bloqueio, e nem a senha certa entra.
        var bad = await access.LoginAsync("bia", "errada-123");
        Assert.Equal("Usuário ou senha incorretos.", bad.Error);
        for (var i = 0; i < AccessService.AttemptsBeforeLock - 1; i++) bad = await access.LoginAsync("bia", "errada-123");
        Assert.StartsWith("Muitas tentativas erradas.", bad.Error);
        Assert.False((await access.LoginAsync("bia", "nova-senha-bia")).Ok);
        Assert.NotNull((await access.GetUsersAsync()).Single(u => u.Login == "bia").LockedUntilUtc);

        // Código de recuperação: redefine a senha do administrador, e é trocado na hora.
        var recovered = await sessions.RecoverAsync(first.NewRecoveryCode!, "ana", "outra-senha-ana");
        Assert.NotEqual(first.NewRecoveryCode, recovered.NewRecoveryCode);
        Assert.Equal("ana", sessions.Current!.Login);
        await Assert.ThrowsAsync<ArgumentException>(() => access.RecoverAsync(first.NewRecoveryCode!, "ana", "mais-uma-senha"));
        var renewed = await access.RenewRecoveryCodeAsync(recovered.Session!);
        await Assert.ThrowsAsync<ArgumentException>(() => access.RecoverAsync(recovered.NewRecoveryCode!, "ana", "mais-uma-senha"));
        Assert.True((await access.RecoverAsync(renewed, "ana", "mais-uma-senha")).Session is not null);

        // Trilha: eventos gravados; os de mais de 90 dias saem na limpeza, os recentes ficam.
        var kinds = (await access.GetEventsAsync()).Select(e => e.Kind).ToHashSet();
        Assert.Superset(new HashSet<AccessEventKind> { AccessEventKind.LoginEnabled, AccessEventKind.UserCreated, AccessEventKind.RoleCreated,
            AccessEventKind.LoginOk, AccessEventKind.LoginFailed, AccessEventKind.LoginLockedOut, AccessEventKind.PasswordChanged,
            AccessEventKind.RecoveryUsed, AccessEventKind.RecoveryCodeRenewed }, kinds);
        await using (var db = t.NewContext())
        {
            db.AccessEvents.Add(new AccessEvent { WhenUtc = DateTime.UtcNow.AddDays(-91), Kind = AccessEventKind.LoginOk, Login = "velho" });
            await db.SaveChangesAsync();
        }
        var before = (await access.GetEventsAsync(365)).Count;
        Assert.Equal(1, await access.PurgeOldEventsAsync());
        Assert.Equal(before - 1, (await access.GetEventsAsync(365)).Count);
    }

    [Fact]
    public async Task Login_switched_off_only_in_the_database_still_requires_login()
    {
        var guard = new MemoryGuard();
        await using var t = Register(await TestDb.CreateAsync(), guard);
        var access = t.Get<AccessService>();
        await access.EnableLoginAsync("Ana Admin", "ana", "senha-forte-1");

        await using (var db = t.NewContext())
            await db.AccessSettings.ExecuteUpdateAsync(u => u.SetProperty(s => s.LoginEnabled, false));

        var state = await access.GetStateAsync();
        Assert.True(state.LoginRequired);
        Assert.True(state.Tampered);
        // Um login bom religa no banco.
        Assert.True((await access.LoginAsync("ana", "senha-forte-1")).Ok);
        Assert.True((await access.GetSettingsAsync()).LoginEnabled);
        Assert.False((await access.GetStateAsync()).Tampered);
    }
}
