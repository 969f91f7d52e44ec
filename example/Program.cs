/*
 * Signs command-line parameters with a certificate file and, optionally, posts them to a gateway.
 * The first two arguments are the certificate file and its password. Later arguments are either
 * key=value pairs or an http address. The signature is always printed; when an address is given,
 * the reply's entries are printed after it.
 */
using System;
using System.Collections.Generic;

namespace LantaVan.Example
{
    /// <summary>
    /// 示例: Example.exe file.sm2 password key=value ... [gateway url]
    /// </summary>
    public class Program
    {
        public static void Main(string[] args)
        {
            var map = new Dictionary<string, object>();
            string url = null;
            // Arguments from index 2 on are read in order, so a repeated key keeps its last value.
            for (var i = 2; i < args.Length; i++)
            {
                if (args[i].StartsWith("http"))
                {
                    url = args[i];
                    continue;
                }
                var pair = args[i].Split(new[] { '=' }, 2);
                map[pair[0]] = pair[1];
            }

            var sign = new HZSign().Sign(args[0], args[1], map);
            Console.WriteLine(sign);
            if (url != null)
            {
                // The signature is added only after signing, so it is not part of the signed data.
                map["sign"] = sign;
                foreach (var entry in SecurityUtils2.Send(url, map))
                {
                    Console.WriteLine(entry.Key + "=" + entry.Value);
                }
            }
        }
    }
}
