namespace QuaroVio.Core.Licensing;

/// <summary>Como esta máquina aparece na conta.</summary>
public static class MachineIdentity
{
    /// <summary>O nome do computador no Windows.</summary>
    public static string Name => Environment.MachineName;
}
