using System.IO;

namespace QuaroVio.App;

/// <summary>
/// O plano de renomear um arquivo: o nome digitado vira o novo caminho, na mesma pasta e com a
/// mesma extensão, ou o motivo de não dar.
/// </summary>
public sealed record RenomeioDeArquivo(bool Ok, string Erro, bool Mudou, string Caminho)
{
    public static RenomeioDeArquivo Planejar(string caminho, string digitado)
    {
        var extensao = Path.GetExtension(caminho);
        var nome = (digitado ?? "").Trim();
        // Quem digita a extensão junto não ganha ela duas vezes.
        if (extensao.Length > 0 && nome.EndsWith(extensao, StringComparison.OrdinalIgnoreCase))
            nome = nome[..^extensao.Length].TrimEnd();

        if (nome.Length == 0)
            return Falha("Escreva o nome do arquivo.");
        if (nome.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
            return Falha("O nome não pode ter nenhum destes sinais:  \\ / : * ? \" < > |");

        var novo = Path.Combine(Path.GetDirectoryName(caminho) ?? "", nome + extensao);
        // Só mudar maiúscula e minúscula é o mesmo arquivo, não outro com esse nome.
        if (!string.Equals(novo, caminho, StringComparison.OrdinalIgnoreCase) && File.Exists(novo))
            return Falha("Já existe um arquivo com o nome \"" + nome + extensao + "\" nesta pasta.");

        return new RenomeioDeArquivo(true, "", !string.Equals(novo, caminho, StringComparison.Ordinal), novo);
    }

    private static RenomeioDeArquivo Falha(string erro) => new(false, erro, false, "");
}
