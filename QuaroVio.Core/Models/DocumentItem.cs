using System.ComponentModel;
using System.Drawing.Printing;
using System.Runtime.CompilerServices;
using QuaroVio.Core.Printing;
using QuaroVio.Core.Production;
using QuaroVio.Core.Users;

namespace QuaroVio.Core.Models;

/// <summary>
/// Um arquivo da lista: o caminho, a configuração de impressão, as páginas lidas, a situação, os
/// ajustes do driver, o pedido a que pertence e o que ainda falta escolher.
/// </summary>
public sealed class DocumentItem : INotifyPropertyChanged
{
    /// <summary>Direitos do usuário logado (null = usuários desligados), os mesmos para todos os arquivos.</summary>
    public static UserPermissions? Rights { get; set; }

    public DocumentItem(string filePath, PrintProfile settings)
    {
        FilePath = filePath;
        _settings = settings;
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    private void Set<T>(ref T campo, T valor, [CallerMemberName] string? nome = null)
    {
        if (EqualityComparer<T>.Default.Equals(campo, valor)) return;
        campo = valor;
        Avisar(nome);
    }

    private void Avisar(string? nome) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nome));

    public string FilePath { get; private set; }
    public string FileName => Path.GetFileName(FilePath);
    /// <summary>Senha do PDF, quando ele pede.</summary>
    public string? Password { get; set; }

    private PrintProfile _settings;
    public PrintProfile Settings
    {
        get => _settings;
        set { _settings = value; RaiseSettingsChanged(); }
    }

    /// <summary>Avisa a lista de que a configuração (ou algo que sai dela) mudou.</summary>
    public void RaiseSettingsChanged()
    {
        Avisar(nameof(Settings));
        Avisar(nameof(PrinterLabel));
        Avisar(nameof(CellTray));
        Avisar(nameof(CanPrint));
    }

    // ---------- páginas ----------

    private IReadOnlyList<PdfPageInfo> _pages = Array.Empty<PdfPageInfo>();
    public IReadOnlyList<PdfPageInfo> Pages
    {
        get => _pages;
        set { _pages = value; Avisar(nameof(Pages)); Avisar(nameof(PageCount)); Avisar(nameof(ColorPageCount)); }
    }
    public int PageCount => _pages.Count;
    public int ColorPageCount => _pages.Count(p => p.Color == PageColor.Color);

    // ---------- situação ----------

    private ItemStatus _status;
    public ItemStatus Status
    {
        get => _status;
        set { Set(ref _status, value); Avisar(nameof(CanPrint)); }
    }

    private string _message = "";
    public string Message { get => _message; set => Set(ref _message, value); }

    private IReadOnlyList<PreflightFinding> _findings = Array.Empty<PreflightFinding>();
    public IReadOnlyList<PreflightFinding> Findings => _findings;

    /// <summary>Guarda os achados do preflight; a mensagem do arquivo é o achado mais grave.</summary>
    public void SetFindings(IEnumerable<PreflightFinding> findings)
    {
        _findings = findings.ToList();
        Avisar(nameof(Findings));
        var pior = _findings.OrderByDescending(f => f.Severity).FirstOrDefault(f => f.Severity > PreflightSeverity.Info);
        Message = pior?.Message ?? "";
    }

    /// <summary>Pronto para ir à fila: lido, sem bloqueio e sem nada a escolher.</summary>
    public bool CanPrint => Status is ItemStatus.Ready or ItemStatus.Warning or ItemStatus.Printed or ItemStatus.Cancelled;

    // ---------- estimativa ----------

    private decimal _costEstimated;
    public decimal CostEstimated { get => _costEstimated; set => Set(ref _costEstimated, value); }

    private int _sheetsEstimated;
    public int SheetsEstimated { get => _sheetsEstimated; set => Set(ref _sheetsEstimated, value); }

    // ---------- driver ----------

    public byte[]? DriverSettings { get; private set; }
    public string? DriverSettingsPrinter { get; private set; }
    public string? DriverSummary { get; private set; }

    /// <summary>Ajustes do driver que valem: capturados na impressora do arquivo.</summary>
    public bool HasDriverSettings =>
        DriverSettings is { Length: > 0 } && !string.IsNullOrWhiteSpace(DriverSettingsPrinter) &&
        string.Equals(DriverSettingsPrinter, Settings.PrinterName, StringComparison.CurrentCultureIgnoreCase);

    public void SetDriverSettings(byte[]? settings, string? printer, string summary)
    {
        DriverSettings = settings?.ToArray();
        DriverSettingsPrinter = printer;
        DriverSummary = summary;
        Avisar(nameof(HasDriverSettings));
    }

    public void ClearDriverSettings() => SetDriverSettings(null, null, "");

    // ---------- pedido ----------

    private OrderGroup? _group;
    public OrderGroup? Group { get => _group; set => Set(ref _group, value); }

    public OrderPart Part { get; set; } = OrderPart.Nenhuma;
    /// <summary>Subpasta do arquivo dentro da pasta do pedido.</summary>
    public string Subfolder { get; set; } = "";
    public string? OrderNumber { get; set; }
    public string? CustomerName { get; set; }
    /// <summary>Páginas que a ficha diz que o arquivo tem.</summary>
    public int? ExpectedPages { get; set; }
    /// <summary>Palavra do perfil de impressão que escolheu a impressora.</summary>
    public string? RoutedBy { get; set; }
    /// <summary>O que a ficha do pedido mudou neste arquivo.</summary>
    public List<string> SheetChanges { get; } = new();

    private int _printCount;
    public int PrintCount { get => _printCount; set => Set(ref _printCount, value); }
    public DateTime? PrintedAt { get; set; }

    /// <summary>Ordem de produção própria do arquivo (null = a do pedido).</summary>
    public ProductionChoice? Production { get; set; }

    private string _ordemBadge = "";
    /// <summary>Selo da ordem de produção na linha ("ORDEM 2"; "" = sem ordem).</summary>
    public string OrdemBadge
    {
        get => _ordemBadge;
        set { Set(ref _ordemBadge, value); Avisar(nameof(TemOrdem)); }
    }
    public bool TemOrdem => !string.IsNullOrEmpty(OrdemBadge);

    /// <summary>Folha separadora própria do arquivo.</summary>
    public SeparatorPlan? Separadora { get; set; }

    // ---------- o que falta ----------

    private Pendencia _pendente;
    public Pendencia Pendente
    {
        get => _pendente;
        set
        {
            Set(ref _pendente, value);
            Avisar(nameof(FaltaLado)); Avisar(nameof(FaltaCor)); Avisar(nameof(FaltaCopias)); Avisar(nameof(FaltaConfigurar));
        }
    }

    public bool FaltaLado => Pendente.HasFlag(Pendencia.Lado);
    public bool FaltaCor => Pendente.HasFlag(Pendencia.Cor);
    public bool FaltaCopias => Pendente.HasFlag(Pendencia.Copias);
    /// <summary>Falta escolher onde imprimir (impressora ou montagem).</summary>
    public bool FaltaConfigurar => Pendente.HasFlag(Pendencia.Impressora) || Pendente.HasFlag(Pendencia.Montagem)
                                   || string.IsNullOrWhiteSpace(Settings.PrinterName) && !CopyPlanner.IsSplit(Settings);

    /// <summary>O que falta, numa frase: "o lado, a cor e as cópias".</summary>
    public string OQueFalta
    {
        get
        {
            var partes = new List<string>();
            if (FaltaConfigurar) partes.Add("a impressora");
            if (FaltaLado) partes.Add("o lado");
            if (FaltaCor) partes.Add("a cor");
            if (FaltaCopias) partes.Add("as cópias");
            if (partes.Count == 0) return "a configuração";
            return partes.Count == 1 ? partes[0] : string.Join(", ", partes.Take(partes.Count - 1)) + " e " + partes[^1];
        }
    }

    /// <summary>O operador respondeu: a pendência sai.</summary>
    public void Resolver(Pendencia p) => Pendente &= ~p;

    // ---------- textos da lista ----------

    /// <summary>A impressora como a lista mostra.</summary>
    public string PrinterLabel =>
        CopyPlanner.IsSplit(Settings) ? CopyPlanner.Resumo(Settings)
        : string.IsNullOrWhiteSpace(Settings.PrinterName) ? "—" : Settings.PrinterName;

    /// <summary>A bandeja como a lista mostra ("—" = nenhuma).</summary>
    public string CellTray => string.IsNullOrWhiteSpace(Settings.PaperSource) ? "—" : Settings.PaperSource;

    public static string SideText(Duplex duplex) => duplex switch
    {
        Duplex.Vertical => "frente e verso (lado maior)",
        Duplex.Horizontal => "frente e verso (lado menor)",
        _ => "só frente",
    };

    /// <summary>Cópia para a prévia: mesmo arquivo e páginas, com outra configuração.</summary>
    public DocumentItem CloneForPreview(PrintProfile settings)
    {
        var copia = new DocumentItem(FilePath, settings)
        {
            Password = Password,
            _pages = _pages,
            _status = _status,
            OrderNumber = OrderNumber,
            CustomerName = CustomerName,
            Group = Group,
            Part = Part,
        };
        copia.SetDriverSettings(DriverSettings, DriverSettingsPrinter, DriverSummary ?? "");
        return copia;
    }

    /// <summary>O arquivo foi renomeado no disco: o item passa a apontar para o novo caminho.</summary>
    public void RenomeadoPara(string caminho)
    {
        FilePath = caminho;
        Avisar(nameof(FilePath));
        Avisar(nameof(FileName));
    }
}
