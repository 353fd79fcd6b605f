namespace QuaroVio.Core.Idiomas;

/// <summary>
/// As tabelas de tradução: cada texto em português que o programa passa a <see cref="Idioma.T"/> e
/// <see cref="Idioma.F"/> (com os moldes <c>{0}</c>), em inglês e em espanhol.
/// </summary>
public static class Traducoes
{
    public static readonly IReadOnlyDictionary<string, string> Ingles = new Dictionary<string, string>
    {
        // Idiomas/Idioma.cs
        { "Automático", "Automatic" },

        // Models/PassoDaMontagem.cs
        { "Puxar as páginas {0} já impressas da {1}, sem imprimir", "Pull the already printed pages {0} from {1}, without printing" },
        { "Puxar as páginas {0} já impressas, sem imprimir", "Pull the already printed pages {0}, without printing" },
        { "1 folha já impressa", "1 already printed sheet" },
        { "{0} folhas já impressas", "{0} already printed sheets" },
        { "Puxar {0} da {1}, sem imprimir", "Pull {0} from {1}, without printing" },
        { "Puxar {0}, sem imprimir", "Pull {0}, without printing" },
        { "o arquivo inteiro", "the whole file" },
        { "páginas {0}", "pages {0}" },
        { "Imprimir {0} na {1}", "Print {0} from {1}" },
        { "Imprimir {0}", "Print {0}" },

        // Models/TiposDeArquivo.cs
        { "Arquivos que o QuaroVio imprime", "Files QuaroVio prints" },
        { "Imagens", "Images" },
        { "Word, Excel e PowerPoint", "Word, Excel and PowerPoint" },
        { "Todos os arquivos", "All files" },
        { "imagens", "images" },
        { "arquivos do Office", "Office files" },
        { "e", "and" },

        // Printing/ContadorSnmp.cs, Printing/Ligacoes.cs (the problem shown by MainWindow.xaml.cs)
        { "Enroscou papel", "Paper jam" },
        { "Porta aberta", "Door open" },
        { "Sem papel", "Out of paper" },
        { "Sem toner", "Out of toner" },
        { "Bandeja de saída cheia", "Output tray full" },
        { "Fora do ar", "Offline" },
        { "Fila pausada", "Queue paused" },
        { "Pede atenção", "Needs attention" },

        // Printing/MontagemPlanner.cs, Printing/TextoDeFaixa.cs
        { "{0}º passo: diga de qual bandeja a folha já impressa vai ser puxada.", "Step {0}: say which tray the already printed sheet is pulled from." },
        { "{0}º passo: quantas folhas puxar?", "Step {0}: how many sheets to pull?" },
        { "{0}º passo:", "Step {0}:" },
        { "O programa ainda não terminou de ler este arquivo.", "The program has not finished reading this file yet." },
        { "Falta o outro lado de \"{0}\". Escreva 9-25, ou só 9.", "The other end of \"{0}\" is missing. Write 9-25, or just 9." },
        { "Não existe página 0.", "There is no page 0." },
        { "Este arquivo tem {0} página(s): a {1} não existe nele.", "This file has {0} page(s): page {1} is not in it." },
        { "Nenhuma página deste arquivo entra em \"{0}\".", "No page of this file is in \"{0}\"." },
        { "Não entendi \"{0}\". Escreva 9-25 para um intervalo, 9,25 para páginas soltas, ou 48-fim para ir até a última.", "I did not understand \"{0}\". Write 9-25 for a range, 9,25 for single pages, or 48-end to go to the last one." },

        // Printing/PrintJobDevice.cs
        { "A impressora '{0}' não aceitou o perfil de cor '{1}'.", "The printer '{0}' did not accept the color profile '{1}'." },

        // Printing/ReceiptPrinter.cs
        { "a ordem de produção não saiu: o arquivo não tem impressora.", "the production order did not print: the file has no printer." },
        { "QuaroVio - ordem de produção", "QuaroVio - production order" },
        { "QuaroVio - pedido {0}", "QuaroVio - order {0}" },
        { "a ordem de produção não saiu em {0}: {1}", "the production order did not print on {0}: {1}" },

        // CaixaDaFolha.cs
        { "Folha de separação", "Separator sheet" },
        { "Põe uma folha de papel colorido para separar os trabalhos na pilha", "Adds a sheet of colored paper to separate the jobs in the stack" },
        { "Folha de separação da capa", "Cover separator sheet" },
        { "Folha de separação do miolo", "Body separator sheet" },
        { "Tirar", "Remove" },
        { "Imprimir sem folha de separação", "Print without a separator sheet" },
        { "Após cada trabalho", "After each job" },
        { "Em cada cópia", "Between copies" },
        { "Após cada trabalho: uma folha depois de todas as cópias do arquivo. Em cada cópia: uma folha entre uma cópia e outra.", "After each job: one sheet after all the copies of the file. Between copies: one sheet between one copy and the next." },
        { "Escolha a impressora antes de configurar a folha de separação.", "Choose the printer before setting up the separator sheet." },
        { "Marque em qual impressora sai a folha de separação, ou clique em Tirar.", "Check the printer the separator sheet comes out of, or click Remove." },
        { "Escolha a bandeja da folha de separação em {0}.", "Choose the separator sheet tray on {0}." },
        { "Escolha as impressoras acima.", "Choose the printers above." },
        { "Automática", "Automatic" },
        { "Selecione", "Select" },

        // CoverBodyWindow.cs
        { "Este arquivo", "This file" },
        { "Pelo menos um dos arquivos", "At least one of the files" },
        { "{0} é livreto. Separar capa e miolo desmonta a dobra: cada pedaço sai como um trabalho próprio.", "{0} is a booklet. Splitting cover and body undoes the fold: each piece prints as a job of its own." },
        { "{0} sai com mais de uma página por folha. Separando capa e miolo, as páginas se reagrupam dentro de cada pedaço.", "{0} prints more than one page per sheet. With cover and body split, the pages are regrouped within each piece." },
        { "Sai nesta ordem: {0}", "Prints in this order: {0}" },
        { "Capa e contracapa", "Cover and back cover" },
        { "Miolo", "Body" },
        { "Capa", "Cover" },
        { "Contracapa", "Back cover" },
        { "capa {0} pág.", "cover {0} p." },
        { "miolo {0} pág.", "body {0} p." },
        { "{0} folha(s)", "{0} sheet(s)" },
        { "Vai sair {0}.", "Output: {0}." },
        { "Ordem: {0}.", "Order: {0}." },
        { "Tudo em {0}, na mesma bandeja.", "All on {0}, from the same tray." },
        { "Tudo em {0}: capa pela {1}, miolo pela {2}.", "All on {0}: cover from {1}, body from {2}." },
        { "Capa em {0}, miolo em {1}.", "Cover on {0}, body on {1}." },
        { "Folhas de separação: {0}.", "Separator sheets: {0}." },
        { "{0} arquivo(s) ficam de fora: são curtos demais para separar capa e miolo.", "{0} file(s) left out: they are too short to split cover and body." },
        { "bandeja automática", "automatic tray" },

        // MainWindow.2.xaml.cs (segment name)
        { "Trecho {0}", "Section {0}" },

        // MainWindow.3.xaml.cs
        { "Automático (idioma do Windows)", "Automatic (Windows language)" },
        { "Há uma impressão em andamento. Troque o idioma quando ela terminar.", "A print is in progress. Change the language when it is done." },
        { "Não consegui guardar a lista antes de trocar o idioma:", "Could not save the list before changing the language:" },
        { "Trocar mesmo assim? A lista atual vai ser perdida.", "Change anyway? The current list will be lost." },
        { "O idioma foi trocado, mas não consegui abrir o programa de novo. Abra o QuaroVio pelo atalho.", "The language was changed, but the program could not be opened again. Open QuaroVio from its shortcut." },

        // MainWindow.4.xaml.cs
        { "{0} coloridas", "{0} in color" },
        { "Restam {0} dias de acesso gratuito.", "{0} days of free access left." },

        // MainWindow.5.xaml.cs
        { "Trocar de usuário", "Switch user" },
        { "Deslogar", "Log out" },

        // MainWindow.6.xaml.cs
        { "O livreto sai sempre em frente e verso. Escolha Frente e Verso e depois por qual lado a folha vira.", "A booklet always prints double-sided. Choose Double-sided and then the edge the sheet flips on." },

        // MainWindow.PdfOps.cs
        { "Onde salvar a pasta", "Where to save the folder" },
        { "Com perfil escolhido, deixe o driver em \"Sem ajuste de cor\" em Configurações da impressora, senão a cor é corrigida duas vezes.", "With a profile chosen, set the driver to \"No color adjustment\" in the printer settings, or the color is corrected twice." },
        { "abrindo a janela de pastas do Windows", "opening the Windows folder window" },
        { "janela de arquivos trazida de volta para a tela", "file window brought back onto the screen" },

        // MainWindow.cs
        { "Capa impressa em: {0}", "Cover printed on: {0}" },
        { "Miolo impresso em: {0}", "Body printed on: {0}" },
        { "Páginas {0} impressas em: {1}", "Pages {0} printed on: {1}" },
        { "{0} impresso em: {1}", "{0} printed on: {1}" },

        // MainWindow.xaml.cs
        { "Impressora parada: {0} ·", "Printer stopped: {0} ·" },
        { "Imprimindo ·", "Printing ·" },
        { "Imprimindo · falta ~{0} cópia ·", "Printing · ~{0} copy left ·" },
        { "Imprimindo · faltam ~{0} cópias ·", "Printing · ~{0} copies left ·" },

        // PartPrintWindow.cs
        { "Somando os {0} arquivos", "Adding up the {0} files" },
        { "Somando todas as impressoras", "Adding up all the printers" },
        { "{0}: {1} página(s)", "{0}: {1} page(s)" },
        { "Somente a capa", "Cover only" },
        { "Somente o miolo", "Body only" },
        { "Páginas {0}", "Pages {0}" },

        // PerfisNaTela.cs
        { "(não encontrado)", "(not found)" },
        { "Escolha o perfil de cor (ICC)", "Choose the color profile (ICC)" },
        { "Perfis de cor", "Color profiles" },
        { "Não foi possível cadastrar o perfil de cor:", "Could not register the color profile:" },

        // PresetSummaryWindow.cs
        { "Já existe uma predefinição chamada \"{0}\". Salvar substitui ela por esta.", "A preset named \"{0}\" already exists. Saving replaces it with this one." },
        { "Fica a do arquivo", "The file's own" },
        { "Livreto", "Booklet" },
        { "Impressão em múltiplas impressoras", "Printing on multiple printers" },
        { "{0} cópia(s)", "{0} copy(ies)" },
        { "ajuste do driver", "driver setting" },
        { "Divisão por páginas (capa e miolo, ou partes)", "Split by pages (cover and body, or parts)" },
        { "Parte", "Part" },
        { "todas", "all" },
        { "Organizador de impressão", "Print organizer" },
        { "{0}º passo", "Step {0}" },
        { "Sem divisão: o arquivo inteiro sai numa impressora só.", "No split: the whole file prints on a single printer." },
        { "Sem folha de separação.", "No separator sheet." },
        { "Após o trabalho", "After the job" },
        { "folha pela {0}", "sheet from {0}" },
        { "sem folha", "no sheet" },
        { "nome do pedido", "order name" },
        { "nome do arquivo", "file name" },
        { "nada (folha em branco)", "nothing (blank sheet)" },
        { "Mais {0} ajuste(s) do driver dentro da divisão, listados acima.", "{0} more driver setting(s) within the split, listed above." },
        { "Nenhum: vale o padrão de cada impressora.", "None: each printer's default applies." },
        { "frente e verso (lado maior)", "double-sided (long edge)" },
        { "frente e verso (lado menor)", "double-sided (short edge)" },
        { "só frente", "single-sided" },
        { "preto e branco", "black and white" },
        { "colorido", "color" },
        { "cor original", "original color" },

        // WelcomeWindow.cs
        { "Fale com a gente pelo site {0}.\n\nCódigo desta máquina: {1}\n\nAbrir o site agora?", "Contact us through the website {0}.\n\nThis machine's code: {1}\n\nOpen the website now?" },
        { "Código desta máquina: {0}", "This machine's code: {0}" },

        // Cover/CoverPageBuilder.cs
        { "1 cópia", "1 copy" },
        { "{0} cópias", "{0} copies" },
        { "1 folha", "1 sheet" },
        { "{0} folhas", "{0} sheets" },
        { "Pedido {0}", "Order {0}" },
        { "não saiu", "did not print" },
        { "{0} máquinas", "{0} machines" },

        // Licensing/LicenseManager.cs
        { "Esta máquina ainda não está ativada.", "This machine is not activated yet." },
        { "Teste grátis até {0:d}.", "Free trial until {0:d}." },
        { "O teste grátis terminou em {0:d}.", "The free trial ended on {0:d}." },
        { "Assinatura paga até {0:d}.", "Subscription paid until {0:d}." },
        { "A assinatura vence em {0:d}.", "The subscription expires on {0:d}." },
        { "O pagamento não chegou. A impressão continua até {0:d}.", "The payment has not arrived. Printing continues until {0:d}." },
        { "A assinatura venceu em {0:d}.", "The subscription expired on {0:d}." },
        { "A licença está bloqueada. Regularize a assinatura para voltar a imprimir.", "The license is blocked. Settle the subscription to print again." },
        { "Esta máquina foi desabilitada na conta.", "This machine was disabled in the account." },

        // CostTableWindow.cs
        { "Os valores em {0}, usados na estimativa de cada arquivo e na confirmação da impressão.", "The values in {0}, used in each file's estimate and in the print confirmation." },

        // MainWindow.13.xaml.cs
        { "Abra os documentos que serão impressos antes de escolher a cor.", "Open the documents to be printed before choosing the color." },
        { "O pedido inteiro foi enviado em preto e branco.", "The whole order was sent in black and white." },
        { "O pedido inteiro foi enviado em cor.", "The whole order was sent in color." },

        // MainWindow.Lista.cs
        { "Adicionar arquivos", "Add files" },
        { "Adicionar pasta", "Add folder" },
        { "Abrir trabalho", "Open job" },
        { "Salvar trabalho", "Save job" },

        // SettingsWindow.cs
        { "Em branco, sai o nome da licença: {0}", "Left blank, the license's name is used: {0}" },
        { "Escolha o logo", "Choose the logo" },
    };

    public static readonly IReadOnlyDictionary<string, string> Espanhol = new Dictionary<string, string>
    {
        // Idiomas/Idioma.cs
        { "Automático", "Automático" },

        // Models/PassoDaMontagem.cs
        { "Puxar as páginas {0} já impressas da {1}, sem imprimir", "Tomar las páginas {0} ya impresas de {1}, sin imprimir" },
        { "Puxar as páginas {0} já impressas, sem imprimir", "Tomar las páginas {0} ya impresas, sin imprimir" },
        { "1 folha já impressa", "1 hoja ya impresa" },
        { "{0} folhas já impressas", "{0} hojas ya impresas" },
        { "Puxar {0} da {1}, sem imprimir", "Tomar {0} de {1}, sin imprimir" },
        { "Puxar {0}, sem imprimir", "Tomar {0}, sin imprimir" },
        { "o arquivo inteiro", "el archivo entero" },
        { "páginas {0}", "páginas {0}" },
        { "Imprimir {0} na {1}", "Imprimir {0} desde {1}" },
        { "Imprimir {0}", "Imprimir {0}" },

        // Models/TiposDeArquivo.cs
        { "Arquivos que o QuaroVio imprime", "Archivos que QuaroVio imprime" },
        { "Imagens", "Imágenes" },
        { "Word, Excel e PowerPoint", "Word, Excel y PowerPoint" },
        { "Todos os arquivos", "Todos los archivos" },
        { "imagens", "imágenes" },
        { "arquivos do Office", "archivos de Office" },
        { "e", "y" },

        // Printing/ContadorSnmp.cs, Printing/Ligacoes.cs (the problem shown by MainWindow.xaml.cs)
        { "Enroscou papel", "Atasco de papel" },
        { "Porta aberta", "Puerta abierta" },
        { "Sem papel", "Sin papel" },
        { "Sem toner", "Sin tóner" },
        { "Bandeja de saída cheia", "Bandeja de salida llena" },
        { "Fora do ar", "Fuera de línea" },
        { "Fila pausada", "Cola en pausa" },
        { "Pede atenção", "Requiere atención" },

        // Printing/MontagemPlanner.cs, Printing/TextoDeFaixa.cs
        { "{0}º passo: diga de qual bandeja a folha já impressa vai ser puxada.", "Paso {0}: indique de qué bandeja se toma la hoja ya impresa." },
        { "{0}º passo: quantas folhas puxar?", "Paso {0}: ¿cuántas hojas tomar?" },
        { "{0}º passo:", "Paso {0}:" },
        { "O programa ainda não terminou de ler este arquivo.", "El programa todavía no terminó de leer este archivo." },
        { "Falta o outro lado de \"{0}\". Escreva 9-25, ou só 9.", "Falta el otro extremo de \"{0}\". Escriba 9-25, o solo 9." },
        { "Não existe página 0.", "No existe la página 0." },
        { "Este arquivo tem {0} página(s): a {1} não existe nele.", "Este archivo tiene {0} página(s): la {1} no existe en él." },
        { "Nenhuma página deste arquivo entra em \"{0}\".", "Ninguna página de este archivo entra en \"{0}\"." },
        { "Não entendi \"{0}\". Escreva 9-25 para um intervalo, 9,25 para páginas soltas, ou 48-fim para ir até a última.", "No entendí \"{0}\". Escriba 9-25 para un intervalo, 9,25 para páginas sueltas, o 48-ultima para llegar hasta la última." },

        // Printing/PrintJobDevice.cs
        { "A impressora '{0}' não aceitou o perfil de cor '{1}'.", "La impresora '{0}' no aceptó el perfil de color '{1}'." },

        // Printing/ReceiptPrinter.cs
        { "a ordem de produção não saiu: o arquivo não tem impressora.", "la orden de producción no salió: el archivo no tiene impresora." },
        { "QuaroVio - ordem de produção", "QuaroVio - orden de producción" },
        { "QuaroVio - pedido {0}", "QuaroVio - pedido {0}" },
        { "a ordem de produção não saiu em {0}: {1}", "la orden de producción no salió en {0}: {1}" },

        // CaixaDaFolha.cs
        { "Folha de separação", "Hoja de separación" },
        { "Põe uma folha de papel colorido para separar os trabalhos na pilha", "Pone una hoja de papel de color para separar los trabajos en la pila" },
        { "Folha de separação da capa", "Hoja de separación de la portada" },
        { "Folha de separação do miolo", "Hoja de separación del interior" },
        { "Tirar", "Quitar" },
        { "Imprimir sem folha de separação", "Imprimir sin hoja de separación" },
        { "Após cada trabalho", "Después de cada trabajo" },
        { "Em cada cópia", "Entre copias" },
        { "Após cada trabalho: uma folha depois de todas as cópias do arquivo. Em cada cópia: uma folha entre uma cópia e outra.", "Después de cada trabajo: una hoja después de todas las copias del archivo. Entre copias: una hoja entre una copia y otra." },
        { "Escolha a impressora antes de configurar a folha de separação.", "Elija la impresora antes de configurar la hoja de separación." },
        { "Marque em qual impressora sai a folha de separação, ou clique em Tirar.", "Marque en qué impresora sale la hoja de separación, o haga clic en Quitar." },
        { "Escolha a bandeja da folha de separação em {0}.", "Elija la bandeja de la hoja de separación en {0}." },
        { "Escolha as impressoras acima.", "Elija las impresoras de arriba." },
        { "Automática", "Automática" },
        { "Selecione", "Seleccione" },

        // CoverBodyWindow.cs
        { "Este arquivo", "Este archivo" },
        { "Pelo menos um dos arquivos", "Al menos uno de los archivos" },
        { "{0} é livreto. Separar capa e miolo desmonta a dobra: cada pedaço sai como um trabalho próprio.", "{0} es un folleto. Separar portada e interior deshace el plegado: cada parte sale como un trabajo propio." },
        { "{0} sai com mais de uma página por folha. Separando capa e miolo, as páginas se reagrupam dentro de cada pedaço.", "{0} sale con más de una página por hoja. Al separar portada e interior, las páginas se reagrupan dentro de cada parte." },
        { "Sai nesta ordem: {0}", "Sale en este orden: {0}" },
        { "Capa e contracapa", "Portada y contraportada" },
        { "Miolo", "Interior" },
        { "Capa", "Portada" },
        { "Contracapa", "Contraportada" },
        { "capa {0} pág.", "portada {0} pág." },
        { "miolo {0} pág.", "interior {0} pág." },
        { "{0} folha(s)", "{0} hoja(s)" },
        { "Vai sair {0}.", "Saldrá: {0}." },
        { "Ordem: {0}.", "Orden: {0}." },
        { "Tudo em {0}, na mesma bandeja.", "Todo en {0}, en la misma bandeja." },
        { "Tudo em {0}: capa pela {1}, miolo pela {2}.", "Todo en {0}: portada desde {1}, interior desde {2}." },
        { "Capa em {0}, miolo em {1}.", "Portada en {0}, interior en {1}." },
        { "Folhas de separação: {0}.", "Hojas de separación: {0}." },
        { "{0} arquivo(s) ficam de fora: são curtos demais para separar capa e miolo.", "{0} archivo(s) quedan fuera: son demasiado cortos para separar portada e interior." },
        { "bandeja automática", "bandeja automática" },

        // MainWindow.2.xaml.cs (segment name)
        { "Trecho {0}", "Sección {0}" },

        // MainWindow.3.xaml.cs
        { "Automático (idioma do Windows)", "Automático (idioma de Windows)" },
        { "Há uma impressão em andamento. Troque o idioma quando ela terminar.", "Hay una impresión en curso. Cambie el idioma cuando termine." },
        { "Não consegui guardar a lista antes de trocar o idioma:", "No se pudo guardar la lista antes de cambiar el idioma:" },
        { "Trocar mesmo assim? A lista atual vai ser perdida.", "¿Cambiar de todos modos? La lista actual se perderá." },
        { "O idioma foi trocado, mas não consegui abrir o programa de novo. Abra o QuaroVio pelo atalho.", "El idioma se cambió, pero no se pudo abrir el programa de nuevo. Abra QuaroVio desde el acceso directo." },

        // MainWindow.4.xaml.cs
        { "{0} coloridas", "{0} en color" },
        { "Restam {0} dias de acesso gratuito.", "Quedan {0} días de acceso gratuito." },

        // MainWindow.5.xaml.cs
        { "Trocar de usuário", "Cambiar de usuario" },
        { "Deslogar", "Cerrar sesión" },

        // MainWindow.6.xaml.cs
        { "O livreto sai sempre em frente e verso. Escolha Frente e Verso e depois por qual lado a folha vira.", "El folleto siempre sale a doble cara. Elija Doble cara y luego el borde por el que gira la hoja." },

        // MainWindow.PdfOps.cs
        { "Onde salvar a pasta", "Dónde guardar la carpeta" },
        { "Com perfil escolhido, deixe o driver em \"Sem ajuste de cor\" em Configurações da impressora, senão a cor é corrigida duas vezes.", "Con un perfil elegido, deje el controlador en \"Sin ajuste de color\" en la configuración de la impresora; si no, el color se corrige dos veces." },
        { "abrindo a janela de pastas do Windows", "abriendo la ventana de carpetas de Windows" },
        { "janela de arquivos trazida de volta para a tela", "ventana de archivos devuelta a la pantalla" },

        // MainWindow.cs
        { "Capa impressa em: {0}", "Portada impresa en: {0}" },
        { "Miolo impresso em: {0}", "Interior impreso en: {0}" },
        { "Páginas {0} impressas em: {1}", "Páginas {0} impresas en: {1}" },
        { "{0} impresso em: {1}", "{0} impreso en: {1}" },

        // MainWindow.xaml.cs
        { "Impressora parada: {0} ·", "Impresora detenida: {0} ·" },
        { "Imprimindo ·", "Imprimiendo ·" },
        { "Imprimindo · falta ~{0} cópia ·", "Imprimiendo · falta ~{0} copia ·" },
        { "Imprimindo · faltam ~{0} cópias ·", "Imprimiendo · faltan ~{0} copias ·" },

        // PartPrintWindow.cs
        { "Somando os {0} arquivos", "Sumando los {0} archivos" },
        { "Somando todas as impressoras", "Sumando todas las impresoras" },
        { "{0}: {1} página(s)", "{0}: {1} página(s)" },
        { "Somente a capa", "Solo la portada" },
        { "Somente o miolo", "Solo el interior" },
        { "Páginas {0}", "Páginas {0}" },

        // PerfisNaTela.cs
        { "(não encontrado)", "(no encontrado)" },
        { "Escolha o perfil de cor (ICC)", "Elija el perfil de color (ICC)" },
        { "Perfis de cor", "Perfiles de color" },
        { "Não foi possível cadastrar o perfil de cor:", "No se pudo registrar el perfil de color:" },

        // PresetSummaryWindow.cs
        { "Já existe uma predefinição chamada \"{0}\". Salvar substitui ela por esta.", "Ya existe un ajuste predefinido llamado \"{0}\". Guardar lo reemplaza por este." },
        { "Fica a do arquivo", "La del archivo" },
        { "Livreto", "Folleto" },
        { "Impressão em múltiplas impressoras", "Impresión en varias impresoras" },
        { "{0} cópia(s)", "{0} copia(s)" },
        { "ajuste do driver", "ajuste del controlador" },
        { "Divisão por páginas (capa e miolo, ou partes)", "División por páginas (portada e interior, o partes)" },
        { "Parte", "Parte" },
        { "todas", "todas" },
        { "Organizador de impressão", "Organizador de impresión" },
        { "{0}º passo", "Paso {0}" },
        { "Sem divisão: o arquivo inteiro sai numa impressora só.", "Sin división: el archivo entero sale en una sola impresora." },
        { "Sem folha de separação.", "Sin hoja de separación." },
        { "Após o trabalho", "Después del trabajo" },
        { "folha pela {0}", "hoja desde {0}" },
        { "sem folha", "sin hoja" },
        { "nome do pedido", "nombre del pedido" },
        { "nome do arquivo", "nombre del archivo" },
        { "nada (folha em branco)", "nada (hoja en blanco)" },
        { "Mais {0} ajuste(s) do driver dentro da divisão, listados acima.", "{0} ajuste(s) más del controlador dentro de la división, listados arriba." },
        { "Nenhum: vale o padrão de cada impressora.", "Ninguno: vale el predeterminado de cada impresora." },
        { "frente e verso (lado maior)", "doble cara (borde largo)" },
        { "frente e verso (lado menor)", "doble cara (borde corto)" },
        { "só frente", "una sola cara" },
        { "preto e branco", "blanco y negro" },
        { "colorido", "color" },
        { "cor original", "color original" },

        // WelcomeWindow.cs
        { "Fale com a gente pelo site {0}.\n\nCódigo desta máquina: {1}\n\nAbrir o site agora?", "Contáctenos a través del sitio {0}.\n\nCódigo de esta máquina: {1}\n\n¿Abrir el sitio ahora?" },
        { "Código desta máquina: {0}", "Código de esta máquina: {0}" },

        // Cover/CoverPageBuilder.cs
        { "1 cópia", "1 copia" },
        { "{0} cópias", "{0} copias" },
        { "1 folha", "1 hoja" },
        { "{0} folhas", "{0} hojas" },
        { "Pedido {0}", "Pedido {0}" },
        { "não saiu", "no salió" },
        { "{0} máquinas", "{0} máquinas" },

        // Licensing/LicenseManager.cs
        { "Esta máquina ainda não está ativada.", "Esta máquina aún no está activada." },
        { "Teste grátis até {0:d}.", "Prueba gratis hasta {0:d}." },
        { "O teste grátis terminou em {0:d}.", "La prueba gratis terminó el {0:d}." },
        { "Assinatura paga até {0:d}.", "Suscripción pagada hasta {0:d}." },
        { "A assinatura vence em {0:d}.", "La suscripción vence el {0:d}." },
        { "O pagamento não chegou. A impressão continua até {0:d}.", "El pago no llegó. La impresión sigue hasta el {0:d}." },
        { "A assinatura venceu em {0:d}.", "La suscripción venció el {0:d}." },
        { "A licença está bloqueada. Regularize a assinatura para voltar a imprimir.", "La licencia está bloqueada. Regularice la suscripción para volver a imprimir." },
        { "Esta máquina foi desabilitada na conta.", "Esta máquina fue deshabilitada en la cuenta." },

        // CostTableWindow.cs
        { "Os valores em {0}, usados na estimativa de cada arquivo e na confirmação da impressão.", "Los valores en {0}, usados en la estimación de cada archivo y en la confirmación de la impresión." },

        // MainWindow.13.xaml.cs
        { "Abra os documentos que serão impressos antes de escolher a cor.", "Abra los documentos que se imprimirán antes de elegir el color." },
        { "O pedido inteiro foi enviado em preto e branco.", "El pedido entero se envió en blanco y negro." },
        { "O pedido inteiro foi enviado em cor.", "El pedido entero se envió en color." },

        // MainWindow.Lista.cs
        { "Adicionar arquivos", "Agregar archivos" },
        { "Adicionar pasta", "Agregar carpeta" },
        { "Abrir trabalho", "Abrir trabajo" },
        { "Salvar trabalho", "Guardar trabajo" },

        // SettingsWindow.cs
        { "Em branco, sai o nome da licença: {0}", "En blanco, se usa el nombre de la licencia: {0}" },
        { "Escolha o logo", "Elija el logotipo" },
    };
}
