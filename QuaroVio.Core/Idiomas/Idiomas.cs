/*
 * Works out the app's paper and money formatting defaults from the current Windows culture.
 * Papel.Padrao maps the culture's country to "Carta" or "A4" on every read. Moeda keeps the chosen
 * currency in static state: Definir sets Escolha and Atual and clears the cached format. Formato
 * then rebuilds a copy of the culture's number format with that currency's decimals, and its
 * symbol when needed, and Formatar uses the cached copy. Moedas.Lista is the single table that
 * Achar searches and Todas exposes.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace QuaroVio.Core.Idiomas;

/// <summary>
/// O papel do relatório. O padrão segue o país que a cultura do Windows declara: Carta nos países que o usam,
/// A4 no resto do mundo.
/// </summary>
public static class Papel
{
    /// <summary>O papel de fábrica do PDF: Carta onde o país usa, A4 no resto do mundo.</summary>
    public static string Padrao
    {
        // Nothing is cached here, so each read looks at the culture again and a culture change
        // shows up on the next call.
        get
        {
            // The RegionInfo constructor throws ArgumentException for a name it cannot map to a
            // region, and the catch turns that into the A4 fallback.
            try
            {
                // Neutral cultures such as "en" and the invariant culture, whose Name is empty,
                // have no country and are filtered out before any RegionInfo is built.
                var ci = CultureInfo.CurrentCulture;
                // For "en-US", RegionInfo gives TwoLetterISORegionName "US", which is in
                // PaisesDoCarta, so the result is Carta. For "pt-BR" it gives "BR", which is not
                // in the set, so the result falls through to A4.
                if (!ci.IsNeutralCulture && !string.IsNullOrEmpty(ci.Name)
                    && PaisesDoCarta.Contains(new RegionInfo(ci.Name).TwoLetterISORegionName))
                {
                    // This is the only path to Carta: a specific culture whose region code is in
                    // the set.
                    return "Carta";
                }
            }
            catch
            {
                // cultura sem região reconhecida: fica no A4
            }

            // Reached for neutral, invariant or unrecognized cultures and for any country not in
            // PaisesDoCarta.
            return "A4";
        }
    }

    /// <summary>Os países (código ISO de duas letras) em que o papel padrão é o Carta.</summary>
    private static readonly HashSet<string> PaisesDoCarta = new(StringComparer.OrdinalIgnoreCase)
    {
        "US", "CA", "MX", "PR", "CL", "CO", "VE", "PH", "CR", "GT", "PA", "DO", "SV", "NI", "HN",
    };
}

/// <summary>
/// A moeda em que o QuaroVio formata os seus valores: a escolhida pelo usuário ou, sem escolha válida,
/// a do país declarado no Windows.</summary>
public static class Moeda
{
    /// <summary>
    /// Holds the cached format built by Formato. Null means it must be rebuilt on the next read,
    /// and Definir sets it back to null after every currency change.
    /// </summary>
    private static NumberFormatInfo? _formato;

    /// <summary>Todas as moedas conhecidas, em ordem do código ISO 4217.</summary>
    public static IReadOnlyList<Info> Todas => Moedas.Lista;

    /// <summary>A moeda em uso agora.</summary>
    public static Info Atual { get; private set; } = Moedas.Lista.First(m => m.Codigo == "BRL");

    /// <summary>O código escolhido, normalizado em maiúsculas. Vazio sem escolha.</summary>
    public static string Escolha { get; private set; } = "";

    /// <summary>Define a moeda pelo código. Código desconhecido cai na moeda do Windows e, sem ela, no dólar americano.</summary>
    public static void Definir(string codigo)
    {
        // Escolha keeps the normalized request even when it matches no currency. Definir("xyz")
        // leaves Escolha as "XYZ" while Atual falls back, so Escolha is not always Atual.Codigo. A
        // null argument becomes "".
        Escolha = (codigo ?? "").Trim().ToUpperInvariant();
        // The fallback chain runs in order: the requested code, then the currency of the culture's
        // country, then USD. USD is in Moedas.Lista, so the final Achar never returns null and
        // Atual is never null. Example: Definir("") under pt-BR gives Achar("") null, then
        // Achar("BRL") gives the Real.
        Atual = Achar(Escolha) ?? Achar(DoWindows()) ?? Achar("USD")!;
        // Clearing the cache must happen after Atual changes. Without it, Formato would keep the
        // old symbol and decimals.
        _formato = null;
    }

    /// <summary>Procura a moeda pelo código, sem distinguir maiúsculas; null se não houver.</summary>
    public static Info? Achar(string? codigo)
    {
        // Null, empty and whitespace-only codes return null, which lets Definir move on to its
        // next fallback.
        if (string.IsNullOrWhiteSpace(codigo))
        {
            return null;
        }

        // Normalizes in the same way as Definir, so " eur " and "EUR" find the same entry; the
        // table codes are written in upper case.
        var c = codigo.Trim().ToUpperInvariant();
        // Does a linear scan and returns the first entry whose code matches exactly, or null when
        // none does.
        return Moedas.Lista.FirstOrDefault(m => m.Codigo == c);
    }

    /// <summary>O código da moeda do país da cultura atual; "USD" quando a cultura não declara país.</summary>
    public static string DoWindows()
    {
        // The code returned may be missing from Moedas.Lista. In that case Achar gives null and
        // Definir falls through to USD.
        try
        {
            // The checks mirror Papel.Padrao: a neutral or invariant culture has no country to ask
            // for a currency.
            var ci = CultureInfo.CurrentCulture;
            // For "de-DE", RegionInfo("de-DE").ISOCurrencySymbol is "EUR". A name that RegionInfo
            // rejects throws and is caught below.
            return ci.IsNeutralCulture || string.IsNullOrEmpty(ci.Name)
                ? "USD"
                : new RegionInfo(ci.Name).ISOCurrencySymbol;
        }
        catch
        {
            // cultura sem região reconhecida
            return "USD";
        }
    }

    /// <summary>
    /// A formatação numérica da cultura atual, com as casas decimais da moeda escolhida. O símbolo só é trocado
    /// quando a moeda escolhida não é a do Windows. Fica guardada até a próxima troca de moeda.
    /// </summary>
    public static NumberFormatInfo Formato
    {
        // Built lazily on the first read after startup or after Definir, then reused until the
        // next Definir. Changing the culture alone does not rebuild it.
        get
        {
            // Repeated calls to Formatar and Simbolo skip the clone and the DoWindows lookup while
            // the cache is set.
            if (_formato != null)
            {
                return _formato;
            }

            // Cloning is required because CurrentCulture.NumberFormat can be read-only, and
            // editing it in place would change formatting for the whole culture. The clone keeps
            // the culture's separators, pattern and sign placement.
            var f = (NumberFormatInfo)CultureInfo.CurrentCulture.NumberFormat.Clone();
            // The culture's own symbol is kept when the chosen currency is the culture's currency.
            // Example: under pt-BR with BRL the culture's symbol stays. With EUR chosen, the table
            // symbol "€" replaces it, while the pt-BR pattern and separators stay.
            if (!string.Equals(Atual.Codigo, DoWindows(), StringComparison.OrdinalIgnoreCase))
            {
                // Table symbols can be plain ISO codes, such as "AED", where no short symbol is
                // listed.
                f.CurrencySymbol = Atual.Simbolo;
            }

            // Decimals always come from the table, even when the symbol is the culture's. JPY has
            // 0, so Formatar(1234.5m) prints no decimals. KWD has 3, so it prints three.
            f.CurrencyDecimalDigits = Atual.Casas;
            // Stores the finished copy so that later reads return the same instance until Definir
            // clears it.
            _formato = f;
            // Callers get the cached instance itself, so any change they make to it would affect
            // later formatting as well.
            return f;
        }
    }

    /// <summary>O símbolo monetário em uso.</summary>
    public static string Simbolo => Formato.CurrencySymbol;

    /// <summary>O valor formatado como moeda, com as casas da moeda escolhida.</summary>
    public static string Formatar(decimal valor) => valor.ToString("C", Formato);

    /// <summary>O valor formatado como moeda, com as casas pedidas (nunca menos de zero).</summary>
    public static string Formatar(decimal valor, int casas) =>
        valor.ToString("C" + Math.Max(0, casas), Formato);

    /// <summary>Código, símbolo, casas decimais e nomes em português, inglês e espanhol de cada moeda.</summary>
    public sealed record Info(string Codigo, string Simbolo, int Casas, string NomePt, string NomeEn, string NomeEs)
    {
        /// <summary>O nome no idioma atual; português quando o idioma não é inglês nem espanhol.</summary>
        public string Nome => Idioma.Atual switch
        {
            Idioma.Ingles => NomeEn,
            Idioma.Espanhol => NomeEs,
            _ => NomePt,
        };

        /// <summary>
        /// Under Portuguese this gives, for example, "Euro (€) · EUR". Nome depends on
        /// Idioma.Atual, so the text follows the current language at the time of the call.
        /// </summary>
        public override string ToString() => $"{Nome} ({Simbolo}) · {Codigo}";
    }
}

/// <summary>A lista de moedas ISO 4217.</summary>
internal static class Moedas
{
    /// <summary>
    /// Each row gives the code Achar matches on, the symbol Formato uses when the currency differs
    /// from the culture's, the decimal count that becomes CurrencyDecimalDigits, and the
    /// Portuguese, English and Spanish names that Info.Nome picks from. The static initializer of
    /// Moeda.Atual reads this array, so the BRL and USD rows must stay in it for Atual and Definir
    /// to resolve.
    /// </summary>
    public static readonly Moeda.Info[] Lista =
    {
        // codigo, simbolo, casas, nome em portugues, ingles, espanhol
        new("AED", "AED", 2, "Dirham dos Emirados Árabes Unidos", "United Arab Emirates Dirham", "Dírham de los Emiratos Árabes Unidos"),
        new("AFN", "AFN", 0, "Afegane afegão", "Afghan Afghani", "Afgani afgano"),
        new("ALL", "Lekë", 0, "Lek albanês", "Albanian Lek", "Lek albanés"),
        new("AMD", "AMD", 2, "Dram armênio", "Armenian Dram", "Dram armenio"),
        new("AOA", "Kz", 2, "Kwanza angolano", "Angolan Kwanza", "Kuanza angoleño"),
        new("ARS", "$", 2, "Peso argentino", "Argentine Peso", "Peso argentino"),
        new("AUD", "$", 2, "Dólar australiano", "Australian Dollar", "Dólar australiano"),
        new("AWG", "Afl.", 2, "Florim arubano", "Aruban Florin", "Florín arubeño"),
        new("AZN", "₼", 2, "Manat azeri", "Azerbaijani Manat", "Manat azerbaiyano"),
        new("BAM", "KM", 2, "Marco conversível da Bósnia e Herzegovina", "Bosnia-Herzegovina Convertible Mark", "Marco convertible de Bosnia y Herzegovina"),
        new("BBD", "$", 2, "Dólar barbadense", "Barbadian Dollar", "Dólar barbadense"),
        new("BDT", "BDT", 2, "Taka bengali", "Bangladeshi Taka", "Taka bangladesí"),
        new("BGN", "BGN", 2, "Lev búlgaro", "Bulgarian Lev", "Leva búlgara"),
        new("BHD", "BHD", 3, "Dinar bareinita", "Bahraini Dinar", "Dinar bareiní"),
        new("BIF", "FBu", 0, "Franco burundiano", "Burundian Franc", "Franco burundés"),
        new("BMD", "$", 2, "Dólar bermudense", "Bermudan Dollar", "Dólar bermudeño"),
        new("BND", "$", 2, "Dólar bruneano", "Brunei Dollar", "Dólar bruneano"),
        new("BOB", "Bs", 2, "Boliviano da Bolívia", "Bolivian Boliviano", "Boliviano"),
        new("BRL", "R$", 2, "Real brasileiro", "Brazilian Real", "Real brasileño"),
        new("BSD", "$", 2, "Dólar bahamense", "Bahamian Dollar", "Dólar bahameño"),
        new("BTN", "Nu.", 2, "Ngultrum butanês", "Bhutanese Ngultrum", "Gultrum butanés"),
        new("BWP", "P", 2, "Pula botsuanesa", "Botswanan Pula", "Pula botsuano"),
        new("BYN", "Br", 2, "Rublo bielorrusso", "Belarusian Ruble", "Rublo bielorruso"),
        new("BZD", "$", 2, "Dólar belizenho", "Belize Dollar", "Dólar beliceño"),
        new("CAD", "$", 2, "Dólar canadense", "Canadian Dollar", "Dólar canadiense"),
        new("CDF", "FC", 2, "Franco congolês", "Congolese Franc", "Franco congoleño"),
        new("CHF", "CHF", 2, "Franco suíço", "Swiss Franc", "Franco suizo"),
        new("CLP", "$", 0, "Peso chileno", "Chilean Peso", "Peso chileno"),
        new("CNY", "¥", 2, "Yuan chinês", "Chinese Yuan", "Yuan renminbi"),
        new("COP", "$", 2, "Peso colombiano", "Colombian Peso", "Peso colombiano"),
        new("CRC", "₡", 2, "Colón costarriquenho", "Costa Rican Colón", "Colón costarricense"),
        new("CUP", "$", 2, "Peso cubano", "Cuban Peso", "Peso cubano"),
        new("CVE", "CVE", 2, "Escudo cabo-verdiano", "Cape Verdean Escudo", "Escudo de Cabo Verde"),
        new("CZK", "Kč", 2, "Coroa tcheca", "Czech Koruna", "Corona checa"),
        new("DJF", "Fdj", 0, "Franco djiboutiano", "Djiboutian Franc", "Franco yibutiano"),
        new("DKK", "kr.", 2, "Coroa dinamarquesa", "Danish Krone", "Corona danesa"),
        new("DOP", "RD$", 2, "Peso dominicano", "Dominican Peso", "Peso dominicano"),
        new("DZD", "DZD", 2, "Dinar argelino", "Algerian Dinar", "Dinar argelino"),
        new("EGP", "EGP", 2, "Libra egípcia", "Egyptian Pound", "Libra egipcia"),
        new("ERN", "Nfk", 2, "Nakfa da Eritreia", "Eritrean Nakfa", "Nakfa eritreo"),
        new("ETB", "ETB", 2, "Birr etíope", "Ethiopian Birr", "Bir etíope"),
        new("EUR", "€", 2, "Euro", "Euro", "Euro"),
        new("FJD", "$", 2, "Dólar fijiano", "Fijian Dollar", "Dólar fiyiano"),
        new("FKP", "£", 2, "Libra malvinense", "Falkland Islands Pound", "Libra malvinense"),
        new("GBP", "£", 2, "Libra esterlina", "British Pound", "Libra esterlina"),
        new("GEL", "₾", 2, "Lari georgiano", "Georgian Lari", "Lari georgiano"),
        new("GHS", "GH₵", 2, "Cedi ganês", "Ghanaian Cedi", "Cedi ghanés"),
        new("GIP", "£", 2, "Libra de Gibraltar", "Gibraltar Pound", "Libra gibraltareña"),
        new("GMD", "D", 2, "Dalasi gambiano", "Gambian Dalasi", "Dalasi gambiano"),
        new("GNF", "FG", 0, "Franco guineano", "Guinean Franc", "Franco guineano"),
        new("GTQ", "Q", 2, "Quetzal guatemalteco", "Guatemalan Quetzal", "Quetzal guatemalteco"),
        new("GYD", "$", 2, "Dólar guianense", "Guyanaese Dollar", "Dólar guyanés"),
        new("HKD", "HK$", 2, "Dólar de Hong Kong", "Hong Kong Dollar", "Dólar hongkonés"),
        new("HNL", "L", 2, "Lempira hondurenha", "Honduran Lempira", "Lempira hondureño"),
        new("HTG", "G", 2, "Gourde haitiano", "Haitian Gourde", "Gurde haitiano"),
        new("HUF", "Ft", 2, "Florim húngaro", "Hungarian Forint", "Forinto húngaro"),
        new("IDR", "Rp", 2, "Rupia indonésia", "Indonesian Rupiah", "Rupia indonesia"),
        new("ILS", "₪", 2, "Novo shekel israelense", "Israeli New Shekel", "Nuevo séquel israelí"),
        new("INR", "₹", 2, "Rupia indiana", "Indian Rupee", "Rupia india"),
        new("IQD", "IQD", 0, "Dinar iraquiano", "Iraqi Dinar", "Dinar iraquí"),
        new("IRR", "IRR", 0, "Rial iraniano", "Iranian Rial", "Rial iraní"),
        new("ISK", "kr.", 0, "Coroa islandesa", "Icelandic Króna", "Corona islandesa"),
        new("JMD", "$", 2, "Dólar jamaicano", "Jamaican Dollar", "Dólar jamaicano"),
        new("JOD", "JOD", 3, "Dinar jordaniano", "Jordanian Dinar", "Dinar jordano"),
        new("JPY", "¥", 0, "Iene japonês", "Japanese Yen", "Yen japonés"),
        new("KES", "Ksh", 2, "Xelim queniano", "Kenyan Shilling", "Chelín keniano"),
        new("KGS", "KGS", 2, "Som quirguiz", "Kyrgystani Som", "Som kirguís"),
        new("KHR", "KHR", 2, "Riel cambojano", "Cambodian Riel", "Riel camboyano"),
        new("KMF", "CF", 0, "Franco comoriano", "Comorian Franc", "Franco comorense"),
        new("KPW", "KPW", 0, "Won norte-coreano", "North Korean Won", "Won norcoreano"),
        new("KRW", "₩", 0, "Won sul-coreano", "South Korean Won", "Won surcoreano"),
        new("KWD", "KWD", 3, "Dinar kuwaitiano", "Kuwaiti Dinar", "Dinar kuwaití"),
        new("KYD", "$", 2, "Dólar das Ilhas Cayman", "Cayman Islands Dollar", "Dólar de las Islas Caimán"),
        new("KZT", "₸", 2, "Tenge cazaque", "Kazakhstani Tenge", "Tengue kazajo"),
        new("LAK", "₭", 0, "Kip laosiano", "Laotian Kip", "Kip laosiano"),
        new("LBP", "LBP", 0, "Libra libanesa", "Lebanese Pound", "Libra libanesa"),
        new("LKR", "LKR", 2, "Rupia cingalesa", "Sri Lankan Rupee", "Rupia esrilanquesa"),
        new("LRD", "$", 2, "Dólar liberiano", "Liberian Dollar", "Dólar liberiano"),
        new("LSL", "M", 2, "Loti lesotiano", "Lesotho Loti", "Loti lesotense"),
        new("LYD", "LYD", 3, "Dinar líbio", "Libyan Dinar", "Dinar libio"),
        new("MAD", "MAD", 2, "Dirham marroquino", "Moroccan Dirham", "Dírham marroquí"),
        new("MDL", "L", 2, "Leu moldávio", "Moldovan Leu", "Leu moldavo"),
        new("MGA", "Ar", 0, "Ariary malgaxe", "Malagasy Ariary", "Ariari malgache"),
        new("MKD", "MKD", 2, "Dinar macedônio", "Macedonian Denar", "Dinar macedonio"),
        new("MMK", "K", 0, "Quiate mianmarense", "Myanmar Kyat", "Kiat de Myanmar"),
        new("MNT", "₮", 2, "Tugrik mongol", "Mongolian Tugrik", "Tugrik mongol"),
        new("MOP", "MOP$", 2, "Pataca macaense", "Macanese Pataca", "Pataca macaense"),
        new("MRU", "MRU", 2, "Ouguiya mauritana", "Mauritanian Ouguiya", "Uguiya mauritano"),
        new("MUR", "Rs", 2, "Rupia mauriciana", "Mauritian Rupee", "Rupia mauriciana"),
        new("MVR", "MVR", 2, "Rupia maldivana", "Maldivian Rufiyaa", "Rufiya maldiva"),
        new("MWK", "MK", 2, "Kwacha malauiana", "Malawian Kwacha", "Kuacha malauí"),
        new("MXN", "$", 2, "Peso mexicano", "Mexican Peso", "Peso mexicano"),
        new("MYR", "RM", 2, "Ringgit malaio", "Malaysian Ringgit", "Ringit malasio"),
        new("MZN", "MTn", 2, "Metical moçambicano", "Mozambican Metical", "Metical mozambiqueño"),
        new("NAD", "$", 2, "Dólar namibiano", "Namibian Dollar", "Dólar namibio"),
        new("NGN", "₦", 2, "Naira nigeriana", "Nigerian Naira", "Naira nigeriano"),
        new("NIO", "C$", 2, "Córdoba nicaraguense", "Nicaraguan Córdoba", "Córdoba oro"),
        new("NOK", "kr", 2, "Coroa norueguesa", "Norwegian Krone", "Corona noruega"),
        new("NPR", "NPR", 2, "Rupia nepalesa", "Nepalese Rupee", "Rupia nepalí"),
        new("NZD", "$", 2, "Dólar neozelandês", "New Zealand Dollar", "Dólar neozelandés"),
        new("OMR", "OMR", 3, "Rial omanense", "Omani Rial", "Rial omaní"),
        new("PAB", "B/.", 2, "Balboa panamenho", "Panamanian Balboa", "Balboa panameño"),
        new("PEN", "S/", 2, "Novo sol peruano", "Peruvian Sol", "Sol peruano"),
        new("PGK", "PGK", 2, "Kina papuásia", "Papua New Guinean Kina", "Kina papú"),
        new("PHP", "₱", 2, "Peso filipino", "Philippine Peso", "Peso filipino"),
        new("PKR", "Rs", 2, "Rupia paquistanesa", "Pakistani Rupee", "Rupia pakistaní"),
        new("PLN", "zł", 2, "Zloty polonês", "Polish Zloty", "Esloti polaco"),
        new("PYG", "₲", 0, "Guarani paraguaio", "Paraguayan Guarani", "Guaraní paraguayo"),
        new("QAR", "QAR", 2, "Rial catariano", "Qatari Riyal", "Rial catarí"),
        new("RON", "RON", 2, "Leu romeno", "Romanian Leu", "Leu rumano"),
        new("RSD", "RSD", 0, "Dinar sérvio", "Serbian Dinar", "Dinar serbio"),
        new("RUB", "₽", 2, "Rublo russo", "Russian Ruble", "Rublo ruso"),
        new("RWF", "RF", 0, "Franco ruandês", "Rwandan Franc", "Franco ruandés"),
        new("SAR", "SAR", 2, "Riyal saudita", "Saudi Riyal", "Rial saudí"),
        new("SBD", "$", 2, "Dólar das Ilhas Salomão", "Solomon Islands Dollar", "Dólar salomonense"),
        new("SCR", "SR", 2, "Rupia seichelense", "Seychellois Rupee", "Rupia seychellense"),
        new("SDG", "SDG", 2, "Libra sudanesa", "Sudanese Pound", "Libra sudanesa"),
        new("SEK", "kr", 2, "Coroa sueca", "Swedish Krona", "Corona sueca"),
        new("SGD", "$", 2, "Dólar singapuriano", "Singapore Dollar", "Dólar singapurense"),
        new("SHP", "£", 2, "Libra de Santa Helena", "St. Helena Pound", "Libra de Santa Elena"),
        new("SLE", "Le", 2, "Leone de Serra Leoa", "Sierra Leonean Leone", "Leona sierraleonesa"),
        new("SOS", "S", 0, "Xelim somali", "Somali Shilling", "Chelín somalí"),
        new("SRD", "$", 2, "Dólar surinamês", "Surinamese Dollar", "Dólar surinamés"),
        new("SSP", "£", 2, "Libra sul-sudanesa", "South Sudanese Pound", "Libra sursudanesa"),
        new("STN", "Db", 2, "Dobra de São Tomé e Príncipe", "São Tomé & Príncipe Dobra", "Dobra santotomense"),
        new("SYP", "SYP", 0, "Libra síria", "Syrian Pound", "Libra siria"),
        new("SZL", "E", 2, "Lilangeni suazi", "Swazi Lilangeni", "Lilangeni esuatiní"),
        new("THB", "฿", 2, "Baht tailandês", "Thai Baht", "Bat tailandés"),
        new("TJS", "TJS", 2, "Somoni tadjique", "Tajikistani Somoni", "Somoni tayiko"),
        new("TMT", "TMT", 2, "Manat turcomeno", "Turkmenistani Manat", "Manat turcomano"),
        new("TND", "TND", 3, "Dinar tunisiano", "Tunisian Dinar", "Dinar tunecino"),
        new("TOP", "T$", 2, "Paʻanga tonganesa", "Tongan Paʻanga", "Paanga tongano"),
        new("TRY", "₺", 2, "Lira turca", "Turkish Lira", "Lira turca"),
        new("TTD", "$", 2, "Dólar de Trinidad e Tobago", "Trinidad & Tobago Dollar", "Dólar de Trinidad y Tobago"),
        new("TWD", "$", 2, "Novo dólar taiwanês", "New Taiwan Dollar", "Nuevo dólar taiwanés"),
        new("TZS", "TSh", 2, "Xelim tanzaniano", "Tanzanian Shilling", "Chelín tanzano"),
        new("UAH", "₴", 2, "Hryvnia ucraniano", "Ukrainian Hryvnia", "Grivna ucraniana"),
        new("UGX", "USh", 0, "Xelim ugandense", "Ugandan Shilling", "Chelín ugandés"),
        new("USD", "$", 2, "Dólar americano", "US Dollar", "Dólar estadounidense"),
        new("UYU", "$", 2, "Peso uruguaio", "Uruguayan Peso", "Peso uruguayo"),
        new("UZS", "UZS", 2, "Som uzbeque", "Uzbekistani Som", "Sum uzbeko"),
        new("VES", "Bs.S", 2, "Bolívar venezuelano", "Venezuelan Bolívar", "Bolívar venezolano"),
        new("VND", "₫", 0, "Dong vietnamita", "Vietnamese Dong", "Dong vietnamita"),
        new("VUV", "VT", 0, "Vatu de Vanuatu", "Vanuatu Vatu", "Vatu vanuatense"),
        new("WST", "WS$", 2, "Tala samoano", "Samoan Tala", "Tala samoano"),
        new("XAF", "FCFA", 0, "Franco CFA de BEAC", "Central African CFA Franc", "Franco CFA de África Central"),
        new("XCD", "$", 2, "Dólar do Caribe Oriental", "East Caribbean Dollar", "Dólar del Caribe Oriental"),
        new("XCG", "Cg.", 2, "XCG", "Caribbean guilder", "Florín caribeño"),
        new("XOF", "XOF", 0, "Franco CFA de BCEAO", "West African CFA Franc", "Franco CFA de África Occidental"),
        new("XPF", "FCFP", 0, "Franco CFP", "CFP Franc", "Franco CFP"),
        new("YER", "YER", 0, "Rial iemenita", "Yemeni Rial", "Rial yemení"),
        new("ZAR", "R", 2, "Rand sul-africano", "South African Rand", "Rand sudafricano"),
        new("ZMW", "K", 2, "Kwacha zambiano", "Zambian Kwacha", "Kuacha zambiano"),
        new("ZWG", "ZWG", 2, "ZWG", "Zimbabwean Gold", "ZWG"),
    };
}
