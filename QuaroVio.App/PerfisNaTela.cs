using QuaroVio.Core.Idiomas;
using System.IO;
using System.Windows;
using Microsoft.Win32;
using QuaroVio.Core.Models;
using QuaroVio.Core.Printing;

namespace QuaroVio.App;

/// <summary>O que a tela de preferências usa para oferecer perfis de cor e para cadastrar um novo.</summary>
internal static class PerfisNaTela
{
    /// <summary>A frase que avisa sobre a escolha dupla de perfil, uma só, em toda a tela.</summary>
    public const string Aviso = "Com perfil escolhido, deixe o driver em \"Sem ajuste de cor\" em Configurações da impressora, senão a cor é corrigida duas vezes.";

    /// <summary>
    /// A caixa de perfis: o do driver, os instalados no Windows e, se o valor atual for um caminho
    /// que não está na lista, esse mesmo caminho, marcado quando não é mais encontrado.
    /// </summary>
    public static List<ComboItem<string>> Itens(string atual)
    {
        // The empty string stands for "let the driver handle colour". It is the value saved when
        // no ICC profile is chosen.
        var itens = new List<ComboItem<string>> { ComboItem.Of("Driver da impressora", "") };

        var instalados = PerfisDeCor.Instalados();
        itens.AddRange(instalados.Select(p => ComboItem.Of(p.Nome, p.Arquivo)));

        // Paths are compared ignoring case, as Windows paths are. So a current value that differs
        // only in case from an installed profile is not added twice.
        if (!string.IsNullOrWhiteSpace(atual) && !itens.Any(i => string.Equals(i.Value, atual, StringComparison.OrdinalIgnoreCase)))
        {
            var rotulo = PerfisDeCor.Nome(atual);
            // A saved path that no longer resolves stays selectable, marked as not found. Without
            // this the combo would have no item for the current value.
            if (PerfisDeCor.Resolver(atual) == null) rotulo = rotulo + "  " + Idioma.T("(não encontrado)");
            itens.Add(ComboItem.Of(rotulo, atual));
        }

        return itens;
    }

    /// <summary>As intenções de conversão oferecidas na caixa.</summary>
    public static List<ComboItem<IccIntent>> Intencoes() => new()
    {
        ComboItem.Of<IccIntent>("Perceptual (fotos)", IccIntent.Perceptual),
        ComboItem.Of<IccIntent>("Colorimétrica relativa (logotipos e cores de marca)", IccIntent.Colorimetrica),
        ComboItem.Of<IccIntent>("Saturação (gráficos e apresentações)", IccIntent.Saturacao)
    };

    /// <summary>
    /// Abre a janela do Windows para escolher um perfil de cor (ICC) e o cadastra.
    /// Devolve o caminho cadastrado, ou nulo se a escolha for cancelada ou o cadastro falhar.
    /// </summary>
    public static string? Cadastrar(Window? dono)
    {
        var dialogo = new OpenFileDialog
        {
            Title = Idioma.T("Escolha o perfil de cor (ICC)"),
            Filter = Idioma.T("Perfis de cor") + " (*.icc;*.icm)|*.icc;*.icm",
            CheckFileExists = true
        };

        try
        {
            // Directory.Exists can fail on an unusual path. Any error just leaves the dialog's
            // starting folder unset.
            if (Directory.Exists(PerfisDeCor.PastaDoWindows))
                dialogo.InitialDirectory = PerfisDeCor.PastaDoWindows;
        }
        catch
        {
            // Sem pasta inicial a caixa abre onde o Windows escolher.
        }

        // ShowDialog returns bool?, and a null result is treated the same as Cancel.
        if (!(dono == null ? dialogo.ShowDialog() : dialogo.ShowDialog(dono)).GetValueOrDefault())
            return null;

        try
        {
            // Registers the profile and returns the path to use from now on, which may differ from
            // the file that was picked.
            var caminho = PerfisDeCor.Cadastrar(dialogo.FileName);

            // Avisa quem estiver ligado; uma falha ali não desfaz o cadastro.
            try { AoCadastrar?.Invoke(caminho); } catch { }

            return caminho;
        }
        catch (Exception ex)
        {
            // Fully qualified because this class's own constant named Aviso hides the Aviso type
            // here.
            global::QuaroVio.App.Aviso.Show(
                Idioma.T("Não foi possível cadastrar o perfil de cor:") + "\n\n" + ex.Message,
                "QuaroVio", MessageBoxButton.OK, MessageBoxImage.Warning);
            // Registration errors are shown to the user and reported as null, the same result as a
            // cancelled choice.
            return null;
        }
    }

    /// <summary>
    /// Chamado com o caminho de cada perfil cadastrado.
    /// Sem nada ligado, o cadastro segue sem erro.
    /// </summary>
    public static Func<string, Task>? AoCadastrar { get; set; }
}
