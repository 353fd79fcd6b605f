using System.ComponentModel;
using System.Runtime.CompilerServices;
using QuaroVio.Core.Instructions;
using QuaroVio.Core.Production;

namespace QuaroVio.Core.Models;

/// <summary>Uma pasta de pedido na lista: título, pasta, ficha e a ordem de produção.</summary>
public sealed class OrderGroup : INotifyPropertyChanged
{
    public OrderGroup(string title, string folderPath, OrderSheet? sheet)
    {
        _title = title;
        FolderPath = folderPath;
        Sheet = sheet;
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    private void Set<T>(ref T campo, T valor, [CallerMemberName] string? nome = null)
    {
        if (EqualityComparer<T>.Default.Equals(campo, valor)) return;
        campo = valor;
        Avisar(nome);
    }

    private void Avisar(string? nome) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nome));

    private string _title;
    public string Title { get => _title; set => Set(ref _title, value); }
    public string FolderPath { get; }
    public OrderSheet? Sheet { get; }
    public ProductionChoice Production { get; set; } = new();

    /// <summary>Pasta criada à mão na lista (avulsos), sem pasta no disco.</summary>
    public bool Manual { get; init; }
    public bool HasSheet => Sheet != null;
    public string? Number => Sheet?.OrderNumber;
    public string? Client => Sheet?.CustomerName;

    private string _subtitle = "";
    /// <summary>Linha abaixo do título: serviço, loja e data.</summary>
    public string Subtitle { get => _subtitle; set => Set(ref _subtitle, value); }

    private string _settingsLine = "";
    /// <summary>O que a ficha pede, numa linha.</summary>
    public string SettingsLine { get => _settingsLine; set => Set(ref _settingsLine, value); }

    // ---------- conferência da pasta contra a ficha ----------

    private string _conferenceBadge = "";
    /// <summary>Selo da conferência ("" = nada a dizer).</summary>
    public string ConferenceBadge { get => _conferenceBadge; set => Set(ref _conferenceBadge, value); }

    private string _conferenceDetail = "";
    /// <summary>O que faltou e o que sobrou, por extenso.</summary>
    public string ConferenceDetail { get => _conferenceDetail; set => Set(ref _conferenceDetail, value); }

    private bool _conferenceWarning;
    /// <summary>A conferência achou diferença entre a ficha e a pasta.</summary>
    public bool ConferenceWarning { get => _conferenceWarning; set => Set(ref _conferenceWarning, value); }

    // ---------- observações e avisos ----------

    private readonly List<string> _notes = new();
    private readonly List<string> _alerts = new();
    public IReadOnlyList<string> Notes => _notes;
    public IReadOnlyList<string> Alerts => _alerts;
    /// <summary>As observações (acabamento) numa linha.</summary>
    public string NotesLine => string.Join(" · ", _notes);

    public void AddNotes(IEnumerable<string> notes)
    {
        _notes.AddRange(notes);
        Avisar(nameof(Notes));
        Avisar(nameof(NotesLine));
    }

    public void AddAlert(string alert)
    {
        _alerts.Add(alert);
        Avisar(nameof(Alerts));
    }

    // ---------- lugar na lista ----------

    private bool _fixada;
    /// <summary>A pasta fica no lugar em que o operador a deixou.</summary>
    public bool Fixada { get => _fixada; set => Set(ref _fixada, value); }

    private int _ordem;
    /// <summary>Posição da pasta na lista, quando fixada.</summary>
    public int Ordem { get => _ordem; set => Set(ref _ordem, value); }

    private bool _ativa;
    /// <summary>A pasta que recebe os arquivos novos.</summary>
    public bool Ativa { get => _ativa; set => Set(ref _ativa, value); }

    private string _totais = "";
    /// <summary>Os totais do pedido no cabeçalho da lista: arquivos, folhas e custo.</summary>
    public string Totais { get => _totais; set => Set(ref _totais, value); }
}

/// <summary>Uma parte de um pedido (ex.: "Parte 2"); <see cref="Nenhuma"/> quando o arquivo não é de parte nenhuma.</summary>
public sealed class OrderPart : INotifyPropertyChanged
{
    public static readonly OrderPart Nenhuma = new(0, "", "", null);

    public OrderPart(int number, string title, string folderPath, OrderSheet? sheet)
    {
        Number = number;
        Title = title;
        FolderPath = folderPath;
        Sheet = sheet;
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    public int Number { get; }
    public string Title { get; }
    public string FolderPath { get; }
    public OrderSheet? Sheet { get; }
    public bool IsReal => !ReferenceEquals(this, Nenhuma);

    private bool _isExpanded;
    /// <summary>A parte está aberta na lista.</summary>
    public bool IsExpanded
    {
        get => _isExpanded;
        set
        {
            if (_isExpanded == value) return;
            _isExpanded = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsExpanded)));
        }
    }
}
