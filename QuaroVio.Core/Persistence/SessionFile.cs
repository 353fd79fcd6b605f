/*
 * Stores a session's orders as indented JSON, with enums written as names and null properties left
 * out. Save writes to a ".tmp" file beside the target and then moves it over the target, so an
 * interrupted write leaves the previous session intact. Load reads with the same options and then
 * calls EndireitarCor on the configuration of each file in each order.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
using QuaroVio.Core.Models;
using QuaroVio.Core.Printing;

namespace QuaroVio.Core.Persistence
{
    public sealed class SessionFile
    {
        public int Formato { get; set; } = 1;
        public string VersaoDoPrograma { get; set; } = "";
        public DateTime SalvoEm { get; set; } = DateTime.Now;
        public List<SessionOrder> Pedidos { get; set; } = new();

        public const string Extension = ".quarovio";

        static readonly JsonSerializerOptions Options = new()
        {
            WriteIndented = true,
            Converters = { new JsonStringEnumConverter() },
            DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
        };

        public void Save(string path)
        {
            var tmp = path + ".tmp";
            File.WriteAllText(tmp, JsonSerializer.Serialize(this, Options));
            File.Move(tmp, path, overwrite: true);
        }

        public static SessionFile Load(string path)
        {
            // The serializer returns null only when the file holds the JSON literal null; that
            // case becomes an InvalidDataException.
            var s = JsonSerializer.Deserialize<SessionFile>(File.ReadAllText(path), Options)
                ?? throw new InvalidDataException("O arquivo está vazio.");
            // Acerta a cor da configuração de cada arquivo lido.
            foreach (var pedido in s.Pedidos)
                foreach (var item in pedido.Arquivos)
                    item.Configuracao.EndireitarCor();
            return s;
        }
    }
}
