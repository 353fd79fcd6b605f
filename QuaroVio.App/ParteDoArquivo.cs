namespace QuaroVio.App;

/// <summary>A parte do arquivo que sai numa impressão de parte: só a capa, só o miolo ou as páginas escolhidas.</summary>
public enum ParteDoArquivo
{
    Capa,
    Miolo,
    Escolhida,
}
