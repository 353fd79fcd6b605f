namespace QuaroVio.App;

/// O que uma janela de confirmacao precisa mostrar: cabecalho, as linhas
/// (rotulo e valor), os detalhes e os avisos.
public sealed class ConfirmPrintRequest
{
    public string Headline { get; set; } = "";
    /// <summary>
    /// Rows keeps label and value pairs in display order; the lists are get-only and filled in
    /// place by the caller.
    /// </summary>
    public List<(string Label, string Value)> Rows { get; } = [];
    public List<string> Details { get; } = [];
    public List<string> Warnings { get; } = [];
    /// <summary>
    /// Default text of the confirmation check; callers may replace it.
    /// </summary>
    public string Acknowledgement { get; set; } = "Confirmo que conferi a configuração de todos os arquivos.";
}
