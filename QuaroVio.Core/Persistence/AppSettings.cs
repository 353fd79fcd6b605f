using System.Drawing.Printing;
using QuaroVio.Core.Costing;
using QuaroVio.Core.Instructions;
using QuaroVio.Core.Models;
using QuaroVio.Core.Preflight;
using QuaroVio.Core.Production;
using QuaroVio.Core.Routing;

namespace QuaroVio.Core.Persistence;

/// <summary>As configurações do programa neste computador, guardadas entre uma execução e outra por
/// <see cref="SettingsStore"/>.</summary>
public sealed class AppSettings
{
    // ---------- predefinições e padrões ----------

    /// <summary>As predefinições (cada uma com <see cref="PrintProfile.Name"/>).</summary>
    public List<PrintProfile> Profiles { get; set; } = new();
    public string ActiveProfileName { get; set; } = "";
    /// <summary>A configuração com que cada arquivo novo chega.</summary>
    public PrintProfile Defaults { get; set; } = new();

    /// <summary>As predefinições andam com a conta da licença.</summary>
    public bool PredefinicoesNaConta { get; set; }
    /// <summary>O carimbo da lista da conta que esta estação tem.</summary>
    public string PredefinicoesCarimbo { get; set; } = "";
    /// <summary>Há mudança daqui que ainda não subiu para a conta.</summary>
    public bool PredefinicoesPendentes { get; set; }

    // ---------- impressoras ----------

    /// <summary>As impressoras lembradas para dividir: a das páginas com cor e a das sem cor.</summary>
    public string SplitColorPrinter { get; set; } = "";
    public string SplitMonoPrinter { get; set; } = "";
    public TrayMap Trays { get; set; } = new();
    /// <summary>Os perfis de impressão: palavra-chave do nome ou da pasta → impressora e configuração.</summary>
    public KeywordMap Keywords { get; set; } = new();
    public List<BandejasDaSeparadora> BandejasDaSeparadora { get; set; } = new();
    /// <summary>O endereço (IP) de cada impressora, pelo nome, para ler o contador.</summary>
    public Dictionary<string, string> EnderecoDasImpressoras { get; set; } = new();
    /// <summary>As impressoras que entregam a folha com a face para cima.</summary>
    public List<string> ImpressorasFaceParaCima { get; set; } = new();

    // ---------- custo, conferência e leitura ----------

    public CostTable CostTable { get; set; } = new();
    public PreflightOptions Preflight { get; set; } = new();
    /// <summary>As extensões que o programa lê (vazia = as de <see cref="TiposDeArquivo.Padrao"/>).</summary>
    public List<string> FileTypes { get; set; } = new();
    public bool AnalyzeColorOnImport { get; set; } = true;

    // ---------- ordem de produção ----------

    public bool PrintOrderReceipt { get; set; } = true;
    public OrderReceiptMode OrderReceiptMode { get; set; } = OrderReceiptMode.PorPedido;
    public List<string> ReceiptHiddenFields { get; set; } = new();
    public bool ReceiptHideDate { get; set; }
    public bool ReceiptHideTime { get; set; }
    public bool ReceiptShowBarcode { get; set; }
    /// <summary>O catálogo de produção da gráfica; só vale com <see cref="ProductionChosen"/>.</summary>
    public ProductionCatalog Production { get; set; } = new();
    public bool ProductionChosen { get; set; }
    /// <summary>O nome no cabeçalho da ordem ("" = o da licença).</summary>
    public string CompanyName { get; set; } = "";
    public string PrimaryColorHex { get; set; } = "#FF6B00";
    public string AccentColorHex { get; set; } = "#475569";
    public string? LogoPath { get; set; }

    // ---------- tela ----------

    public List<GridColumnPref> GridColumns { get; set; } = new();
    public bool AndamentoAbreSozinho { get; set; } = true;
    public bool AndamentoOcultaFinalizadas { get; set; }
    /// <summary>"auto", "pt", "en" ou "es".</summary>
    public string Idioma { get; set; } = Idiomas.Idioma.Automatico;
    /// <summary>Código ISO 4217 da moeda ("" = a do Windows).</summary>
    public string Moeda { get; set; } = "";
    public bool CheckUpdateOnStart { get; set; } = true;
    public string LastChosenFolder { get; set; } = "";
    public string LastSessionFolder { get; set; } = "";
    public string LastUserLogin { get; set; } = "";

    /// <summary>As configurações de fábrica.</summary>
    public static AppSettings CreateDefault() => new()
    {
        Profiles =
        [
            new() { Name = "Preto e branco", ColorMode = ColorMode.Grayscale },
            new() { Name = "Preto e branco frente e verso", ColorMode = ColorMode.Grayscale, Duplex = Duplex.Vertical },
            new() { Name = "Colorido", ColorMode = ColorMode.Color },
            new() { Name = "Livreto", Imposition = ImpositionMode.SaddleStitchBooklet },
        ],
    };
}
