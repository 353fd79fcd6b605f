namespace QuaroVio.Core.Users;

/// <summary>O que o usuário logado pode fazer.</summary>
public sealed class UserPermissions
{
}
