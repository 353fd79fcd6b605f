/*
 * Checks that switching the process-wide language translates known Portuguese strings and fills
 * templated ones with their arguments. Text with no translation comes back in Portuguese.
 */
using QuaroVio.Core.Idiomas;

namespace QuaroVio.Core.Tests;

// O idioma vale para o programa inteiro, então estes testes não correm junto com os outros.
[CollectionDefinition("Idioma", DisableParallelization = true)]
public class ColecaoDoIdioma;

[Collection("Idioma")]
public class IdiomaTests
{
    [Fact]
    public void Traduz_pelo_idioma_escolhido_e_deixa_em_portugues_o_que_nao_tem_traducao()
    {
        try
        {
            Idioma.Definir("en");
            Assert.Equal("All files", Idioma.T("Todos os arquivos"));
            Assert.Equal("3 sheet(s)", Idioma.F("{0} folha(s)", 3));
            Assert.Equal("Open job...", Idioma.T("Abrir trabalho..."));
            Assert.Equal("PRODUCTION ORDER", Idioma.T("ORDEM DE PRODUÇÃO"));
            Assert.Equal("Pedido da gráfica", Idioma.T("Pedido da gráfica"));
        }
        finally
        {
            // Restoring Portuguese in finally means a failed assertion cannot leave English active
            // for later tests in the same process.
            Idioma.Definir(Idioma.Portugues);
        }
    }
}
