using QuaroVio.Core.Models;
using QuaroVio.Core.Production;

namespace QuaroVio.Core.Persistence;

/// <summary>Uma pasta de pedido do trabalho em disco: o que a pasta mostrava na lista, as partes, as ordens de
/// produção e os arquivos.</summary>
public sealed class SessionOrder
{
    public string Titulo { get; set; } = "";
    public string Pasta { get; set; } = "";
    /// <summary>Caminho da ficha da pasta (null = sem ficha).</summary>
    public string? Ficha { get; set; }
    public string Subtitulo { get; set; } = "";
    public string LinhaDaFicha { get; set; } = "";
    public string Conferencia { get; set; } = "";
    public string ConferenciaDetalhe { get; set; } = "";
    public bool ConferenciaAviso { get; set; }
    public List<string> Notas { get; set; } = new();
    public List<string> Avisos { get; set; } = new();
    public ProductionChoice? Producao { get; set; }
    public bool Fixada { get; set; }
    public int Ordem { get; set; }
    /// <summary>Pasta de avulsos, criada à mão na lista, sem pasta no disco.</summary>
    public bool Soltos { get; set; }
    public List<SessionPart> Partes { get; set; } = new();
    /// <summary>As ordens de produção próprias dos arquivos; cada arquivo aponta a sua por <see cref="SessionItem.Ordem"/>.</summary>
    public List<ProductionChoice> Ordens { get; set; } = new();
    public List<SessionItem> Arquivos { get; set; } = new();
}

/// <summary>Um arquivo do trabalho em disco, com a sua configuração.</summary>
public sealed class SessionItem
{
    public string Caminho { get; set; } = "";
    public PrintProfile Configuracao { get; set; } = new();
    /// <summary>Índice em <see cref="SessionOrder.Ordens"/> (-1 = segue a ordem da pasta).</summary>
    public int Ordem { get; set; } = -1;
    /// <summary>Número da parte (0 = nenhuma).</summary>
    public int Parte { get; set; }
    public string? Subpasta { get; set; }
    public string? Pedido { get; set; }
    public string? Cliente { get; set; }
    public int? PaginasDaFicha { get; set; }
    public string? RoteadoPor { get; set; }
    public int VezesImpresso { get; set; }
    public DateTime? ImpressoEm { get; set; }
    public Pendencia Pendente { get; set; }
    /// <summary>Os ajustes do driver, a impressora em que foram capturados e o resumo.</summary>
    public byte[]? Driver { get; set; }
    public string? DriverImpressora { get; set; }
    public string? DriverResumo { get; set; }
    /// <summary>O que a ficha mandou mudar neste arquivo.</summary>
    public List<string>? DaFicha { get; set; }
}
