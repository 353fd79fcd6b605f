namespace QuaroVio.Core.Printing;

/// <summary>
/// Diz, para cada impressora, o que saiu e o que falta — contando direto no aparelho
/// e pelo que a fila do Windows sabe de cada trabalho.
/// </summary>
public sealed partial class AndamentoDasImpressoes
{
    private readonly object _trava = new();
    private readonly List<Arquivo> _arquivos = new();
    /// <summary>
    /// The comparer is the same one Mesma and Preparar use, so one name in any casing maps to one
    /// printer entry.
    /// </summary>
    private readonly Dictionary<string, Impressora> _impressoras = new(StringComparer.CurrentCultureIgnoreCase);
    private long _ordem;

    /// <summary>Endereço digitado na tela de cada impressora, que ganha da descoberta de rede.</summary>
    public Func<string, string?> EnderecoInformado { get; set; } = _ => null;
    /// <summary>Onde a impressora está: usb, fila compartilhada ou porta de rede.</summary>
    public Func<string, string?, LigacaoDaImpressora> Descobrir { get; set; } = Ligacoes.Descobrir;
    /// <summary>Pergunta o contador ao aparelho.</summary>
    public Func<LigacaoDaImpressora, LeituraDaImpressora?> LerContador { get; set; } =
        l => l.Endereco is { } a ? ContadorSnmp.Ler(a, l.Comunidade, esperaMs: 1500) : null;
    /// <summary>O que o Windows sabe de um trabalho na fila daquela impressora.</summary>
    public Func<string, int, string, (EstadoNaFila Estado, bool Apagando)> OlharTrabalho { get; set; } = FilaDoWindows.Olhar;
    /// <summary>Se a impressora parou por pouca tinta, papel preso, papel acabou ou falha — texto do aparelho, ou null.</summary>
    public Func<string, string?> ProblemaNaFila { get; set; } = Ligacoes.ProblemaNaFila;
    /// <summary>O relógio.</summary>
    public Func<DateTime> Agora { get; set; } = () => DateTime.Now;
    /// <summary>Quanto tempo depois da impressora avisar que chegou à porta será considerado TOA.</summary>
    public TimeSpan FimComImpressoraAToa { get; set; } = TimeSpan.FromSeconds(90);
    /// <summary>Quanto tempo sem nenhuma palavra de fim antes de só seguir o número da impressora.</summary>
    public TimeSpan FimSemSituacao { get; set; } = TimeSpan.FromMinutes(5);
    /// <summary>Arquivos que já terminaram ficam aqui por este tempo antes de sumir.</summary>
    public TimeSpan GuardarOQueSaiu { get; set; } = TimeSpan.FromHours(3);

    /// <summary>Se ainda há arquivo em curso em alguma impressora.</summary>
    public bool Ativo { get { lock (_trava) return _arquivos.Any(a => a.Ativo); } }

    /// <summary>Se não há arquivo nenhum na conta.</summary>
    public bool Vazio { get { lock (_trava) return _arquivos.Count == 0; } }

    /// <summary>Começa um lote novo: o que vier depois não se junta aos arquivos de antes.</summary>
    public void NovoLote() { lock (_trava) _lote++; }

    /// <summary>Lê de antemão o contador das impressoras que vão ser usadas, para a conta partir dele.</summary>
    public void Preparar(IEnumerable<string> impressoras)
    {
        // Blank names are dropped, and duplicates differing only by case are removed before
        // reading in parallel.
        Parallel.ForEach(impressoras.Where(n => !string.IsNullOrWhiteSpace(n)).Distinct(StringComparer.CurrentCultureIgnoreCase).ToList(), nome =>
        {
            try
            {
                Impressora imp;
                lock (_trava)
                {
                    imp = DaImpressora(nome);
                    // A printer already counting an active file is left alone, because resetting
                    // its base now would throw away what was already printed.
                    if (_arquivos.Any(a => a.Ativo && Mesma(a.Impressora, nome))) return;
                    NovaRodada(imp);
                }
                LerBase(imp);
            }
            catch { }
        });
    }

    // ============================================================
    // O QUE CADA ARQUIVO VIROU
    // ============================================================

    /// <summary>
    /// Anota um trabalho mandado à fila: junta ao arquivo em curso do mesmo dono, lote e
    /// impressora, ou abre um novo. O dono é comparado por referência.
    /// </summary>
    public void Registrar(object dono, SpoolJob job)
    {
        if (string.IsNullOrWhiteSpace(job.Printer)) return;

        var lerABase = false;
        Impressora imp;
        lock (_trava)
        {
            imp = DaImpressora(job.Printer);

            // Sem arquivo em curso nessa impressora e sem base lida, começa uma rodada nova
            // e o contador é lido de novo para servir de base.
            if (!_arquivos.Any(a => a.Ativo && Mesma(a.Impressora, job.Printer)) && imp.Base is null)
            {
                NovaRodada(imp);
                lerABase = true;
            }

            // The owner is matched by reference, and the file must also be in the current batch.
            var arquivo = _arquivos.FirstOrDefault(a => a.Ativo && a.Dono == dono && a.Lote == _lote && Mesma(a.Impressora, job.Printer));
            if (arquivo is null)
            {
                // Copias starts at 0 and is set only from the range sums below, so a new file
                // never keeps a stale default of 1.
                arquivo = new Arquivo
                {
                    Ordem = ++_ordem, Lote = _lote, Rodada = imp.Rodada, Dono = dono, Impressora = job.Printer,
                    Nome = string.IsNullOrWhiteSpace(job.Arquivo) ? job.DocumentName : job.Arquivo,
                    Copias = 0, Enviado = Agora()
                };
                _arquivos.Add(arquivo);
            }
            var copias = Math.Max(1, job.Copias);
            var trecho = job.Trecho ?? "";
            // Copies are summed per page range (trecho). A job with a null range is counted under
            // the empty key.
            arquivo.CopiasPorTrecho[trecho] = (arquivo.CopiasPorTrecho.TryGetValue(trecho, out var feitas) ? feitas : 0) + copias;
            // The file's copy count is the largest per-range sum, not the total. Ranges "1-5" and
            // "6-10" sent with 2 copies each give 2 copies, not 4.
            arquivo.Copias = arquivo.CopiasPorTrecho.Values.Max();
            // Sides and sheets do add across every range and copy. Negative per-copy values count
            // as zero, and the long cast keeps large copy counts from overflowing int.
            arquivo.Lados += (long)Math.Max(0, job.LadosPorCopia) * copias;
            arquivo.Folhas += (long)Math.Max(0, job.FolhasPorCopia) * copias;
            if (job.JobId > 0)
                arquivo.Trabalhos.Add(new Trabalho { Id = job.JobId, Documento = job.DocumentName });
            imp.UltimoMovimento = Agora();
        }
        if (lerABase)
            Task.Run(() => { try { LerBase(imp); } catch { } });
    }

    /// <summary>Para de dizer que estava imprimindo: desistiu de mandar, ficou preso, etc.</summary>
    public void Desistir(object dono, string motivo)
    {
        // Every active file of this owner is ended, across all printers and batches.
        lock (_trava)
            foreach (var a in _arquivos.Where(a => a.Ativo && a.Dono == dono))
            { a.Estado = EstadoDoArquivo.NaoSaiu; a.Motivo = motivo; a.Fim = Agora(); }
    }

    // ============================================================
    // LEITURA — um aparelho por vez, fora da tela e fora do trava
    // ============================================================

    /// <summary>Lote atual; um arquivo só junta trabalhos do mesmo lote.</summary>
    private int _lote;

    /// <summary>
    /// Lê a situação de todas as impressoras que têm arquivo sem fim e devolve a visão montada.
    /// Cada aparelho é perguntado uma vez.
    /// </summary>
    public VistaDoAndamento Atualizar()
    {
        // The printers and jobs to query are copied under the lock. The slow queue and device
        // calls then run without holding it.
        List<(Impressora Imp, List<Trabalho> Trabalhos)> reler;
        lock (_trava)
        {
            Limpar();
            // Só as impressoras com arquivo em curso, e só os trabalhos que ainda não terminaram na fila.
            reler = _impressoras.Values.Select(i => (Imp: i, Trabalhos: _arquivos
                .Where(a => a.Ativo && Mesma(a.Impressora, i.Nome)).SelectMany(a => a.Trabalhos)
                .Where(t => t.Estado is not (EstadoNaFila.Saiu or EstadoNaFila.Apagado)).ToList(),
                Ativa: _arquivos.Any(a => a.Ativo && Mesma(a.Impressora, i.Nome)))).Where(x => x.Ativa)
                .Select(x => (x.Imp, x.Trabalhos)).ToList();
        }

        // O que o Windows sabe de cada trabalho, perguntado fora do trava.
        var leituras = new Dictionary<Impressora, (LeituraDaImpressora? Leitura, string Problema)>();
        // Each printer is asked once per refresh, however many active files it has.
        foreach (var (imp, trabalhos) in reler)
        {
            foreach (var t in trabalhos)
            {
                try
                {
                    var (estadoNaFila, apagando) = OlharTrabalho(imp.Nome, t.Id, t.Documento);
                    if (apagando) t.Apagando = true;
                    // Once the Windows queue reports a job as being deleted, it stays deleted,
                    // even if a later look says otherwise.
                    if (t.Apagando) estadoNaFila = EstadoNaFila.Apagado;
                    // Quando o Windows não sabe do trabalho, fica o estado que já se tinha.
                    if (estadoNaFila != EstadoNaFila.Desconhecido) t.Estado = estadoNaFila;
                }
                catch { }
            }

            LeituraDaImpressora? lido = null;
            // A failed read leaves lido null, which falls to the branch that keeps only the
            // Windows queue's problem text.
            try { lido = LerAgora(imp); } catch { }
            var problemaNaFila = "";
            try { problemaNaFila = ProblemaNaFila(imp.Nome); } catch { }
            leituras[imp] = (lido, problemaNaFila);
        }

        lock (_trava)
        {
            var agora = Agora();
            foreach (var (imp, (lido, problemaNaFila)) in leituras)
            {
                if (lido?.Contador is { } n)
                {
                    // Activity is stamped only when the count actually changes. A repeated
                    // identical reading does not count as movement.
                    if (n != imp.Contador) imp.UltimoMovimento = agora;
                    imp.Contador = n;
                    imp.EmFolhas = lido.EmFolhas;
                    // Only the first reading after a round reset becomes the floor. Later readings
                    // only move Contador, so Feito grows from that fixed point.
                    imp.Base ??= n;   // a primeira leitura achada depois de zerar a rodada vira o chão, seja ela qual for
                    imp.AToa = lido.Parada;
                    imp.SabeSituacao = lido.Parada || lido.Imprimindo;
                    // Text from the device wins. The queue's text is used only when the device
                    // reports none.
                    imp.Problema = lido.Problema.Length > 0 ? lido.Problema : problemaNaFila;
                }
                else
                    imp.Problema = problemaNaFila;   // sem resposta da impressora — a fila do Windows ainda sabe da parada
                Repartir(imp, agora);
            }
            return Vista(agora);
        }
    }

    /// <summary>A visão depois da última leitura, sem pedir nada de ninguém — o relógio corre.</summary>
    public VistaDoAndamento Vista() { lock (_trava) return Vista(Agora()); }

    private VistaDoAndamento Vista(DateTime agora)
    {
        var impressoras = new List<VistaDaImpressora>();
        foreach (var g in _arquivos.GroupBy(a => a.Impressora, StringComparer.CurrentCultureIgnoreCase))
        {
            var imp = DaImpressora(g.Key);
            // O que está imprimindo agora é o primeiro da fila de baixo — mesma ordem em que o programa manda.
            var daRodada = imp.Contador is not null && imp.Base is not null || (imp.Contador is not null && !g.Any(a => a.Ativo));
            var naFila = g.OrderBy(a => a.Ordem).ToList();
            // Without a trusted counter, no file is marked as the one printing now.
            var atual = daRodada ? naFila.FirstOrDefault(a => a.Ativo) : null;

            var arquivos = naFila.Select(a =>
            {
                var total = a.Total(imp.EmFolhas);
                // Uma cópia só conta como feita quando o contador passou por ela inteira.
                var porCopia = Math.Max(1L, total / Math.Max(1, a.Copias));
                // A copy counts as done only when the whole of it has passed the counter. With
                // total 20 and 4 copies, each copy is 5 units, so Feito 12 gives 2 copies done.
                // The result is capped at Copias.
                var feitas = (int)Math.Min(a.Copias, a.Feito / porCopia);
                // Remaining amounts are shown only while the count can be trusted, or while the
                // file is still just queued. Otherwise they are null.
                var vivo = a.Ativo && (daRodada || a.Estado == EstadoDoArquivo.NaFila);
                return new VistaDoArquivo(a.Nome, a.Copias, a.Estado,
                    // O que a impressora confirma que saiu por inteiro — o que está saindo agora (o que pode nem ter saído ainda) fica de fora.
                    a.Estado == EstadoDoArquivo.Saiu ? a.Copias : feitas,
                    vivo ? a.Copias - feitas : null, vivo ? Math.Max(0, total - a.Feito) : null,
                    a.Estado == EstadoDoArquivo.Saiu ? a.Fim : null, a.Motivo, ReferenceEquals(a, atual), total);
            }).ToList();

            impressoras.Add(new VistaDaImpressora(imp.Nome,
                imp.Ligacao?.Tipo ?? TipoDeLigacao.Outra, imp.Ligacao?.Endereco, imp.Ligacao?.Wsd ?? false,
                imp.Contador, imp.EmFolhas,
                // Problema só aparece quando ainda resta algo por entregar.
                naFila.Any(a => a.Estado is EstadoDoArquivo.NaFila or EstadoDoArquivo.Imprimindo) ? imp.Problema : "", arquivos));
        }
        return new VistaDoAndamento(agora, impressoras.OrderByDescending(i => i.Ativa).ToList());
    }

    // ============================================================
    // CONTA — deste lugar para fora, porque depende de aparelho
    // ============================================================

    /// <summary>Esquece onde a impressora está e a espera por falta de resposta — a próxima leitura descobre de novo.</summary>
    public void Esquecer(string impressora)
    {
        lock (_trava)
        {
            if (_impressoras.TryGetValue(impressora, out var imp))
            { imp.Ligacao = null; imp.SemRespostaAte = null; }
        }
    }

    private LigacaoDaImpressora Ligacao(Impressora imp)
    {
        var agora = Agora();
        // Where the printer is connected is discovered again every 10 minutes, or after Esquecer
        // clears it. The address typed on screen is passed along with the name.
        // Read once, so an Esquecer on another thread cannot turn it null between the check and the return.
        if (imp.Ligacao is not { } ligacao || agora - imp.LigacaoEm > TimeSpan.FromMinutes(10))
        { imp.Ligacao = ligacao = Descobrir(imp.Nome, EnderecoInformado(imp.Nome)); imp.LigacaoEm = agora; }
        return ligacao;
    }

    /// <summary>Pergunta o número pelo aparelho, só em impressora de rede; sem resposta, espera um tempo antes de perguntar de novo.</summary>
    private LeituraDaImpressora? LerAgora(Impressora imp)
    {
        var ligacao = Ligacao(imp);
        // USB and shared-queue printers return null here, so they never get a counter or a base.
        if (ligacao.Tipo != TipoDeLigacao.Rede || ligacao.Endereco is null) return null;                  // USB e fila compartilhada só contam pelo Windows
        if (imp.SemRespostaAte is { } ateOnde && Agora() < ateOnde) return null;
        var achado = LerContador(ligacao);
        if (achado is null)
            imp.SemRespostaAte = Agora().AddMinutes(imp.Contador is null ? 10 : 1);
        else
            imp.SemRespostaAte = null;
        return achado;
    }

    private void LerBase(Impressora imp)
    {
        var lido = LerAgora(imp);
        lock (_trava)
        {
            if (lido?.Contador is not { } n) return;
            imp.Contador = n;
            imp.EmFolhas = lido.EmFolhas;
            // Same rule as in Atualizar. Whichever of the two readings lands first after a reset
            // sets the base, and the other leaves it untouched.
            imp.Base ??= n;
        }
    }

    private static void NovaRodada(Impressora imp)
    {
        // Incrementing Rodada tags files opened after the reset apart from earlier ones.
        imp.Base = null; imp.Rodada++;
    }

    /// <summary>Some com o que saiu há muito tempo, para a lista não ir crescendo a noite inteira.</summary>
    private void Limpar()
    {
        var agora = Agora();
        // Finished files are dropped after GuardarOQueSaiu. A file is removed by this rule only
        // when it has an end time.
        _arquivos.RemoveAll(a => !a.Ativo && a.Fim is { } f && agora - f > GuardarOQueSaiu);
        // Arquivo em curso há mais de 24 horas sai da conta.
        _arquivos.RemoveAll(a => a.Ativo && agora - a.Enviado > TimeSpan.FromHours(24));
        // Dos que terminaram, ficam só os 60 mais recentes.
        var demais = _arquivos.Where(a => !a.Ativo).OrderByDescending(a => a.Fim).Skip(60).ToHashSet();
        // At most 60 finished files are kept, newest end time first.
        if (demais.Count > 0) _arquivos.RemoveAll(demais.Contains);
    }

    /// <summary>Compara nomes de impressora sem diferenciar maiúsculas.</summary>
    private static bool Mesma(string a, string b) => string.Equals(a, b, StringComparison.CurrentCultureIgnoreCase);

    /// <summary>Acha a impressora pelo nome, criando a entrada na primeira vez.</summary>
    private Impressora DaImpressora(string nome) => _impressoras.TryGetValue(nome, out var imp) ? imp : _impressoras[nome] = new Impressora { Nome = nome, UltimoMovimento = Agora() };

    /// <summary>Um arquivo dentro da conta de uma impressora, com os trabalhos que o formam.</summary>
    private sealed class Arquivo
    {
        public long Ordem; public int Lote;
        public int Rodada; public object Dono = null!;
        public long Lados; public long Folhas;
        public long Feito;
        public DateTime Enviado;
        public bool Ativo => Estado is EstadoDoArquivo.NaFila or EstadoDoArquivo.Imprimindo;
        /// <summary>
        /// The total is at least 1, so a job with no sides or sheets still has a unit to divide by.
        /// Sheets or sides are chosen by what the device counts.
        /// </summary>
        public long Total(bool emFolhas) => Math.Max(1L, emFolhas ? Folhas : Lados);
        public string Impressora = "", Nome = "";
        public int Copias = 1;
        public readonly Dictionary<string, int> CopiasPorTrecho = new(StringComparer.Ordinal);
        public EstadoDoArquivo Estado;
        public DateTime? Fim;
        public string Motivo = "";
        public readonly List<Trabalho> Trabalhos = new();
    }

    private sealed class Trabalho
    {
        public int Id;
        public string Documento = "";
        public EstadoNaFila Estado = EstadoNaFila.NaFila;
        public bool Apagando;
    }

    /// <summary>Estado próprio de cada impressora — leitura do contador, rodada e base da contagem.</summary>
    private sealed class Impressora
    {
        public string Nome = "";
        public LigacaoDaImpressora? Ligacao;
        public DateTime LigacaoEm;
        public long? Base;
        public long? Contador;
        public bool EmFolhas;
        public int Rodada;
        public bool AToa, SabeSituacao;
        public string Problema = "";
        public DateTime UltimoMovimento;
        public DateTime? SemRespostaAte;
    }
}
