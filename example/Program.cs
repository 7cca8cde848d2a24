// The start: reads the player's actions from standard input, one a line, and prints the screen
// after each. See README.md for the commands.
using System;
using ManagerPicture.Exemplo;

// No run asks the real release feed: without the variable, the feed stand-in on this machine.
if (string.IsNullOrEmpty(Environment.GetEnvironmentVariable("FMMANAGERPHOTO_ATUALIZACAO")))
    Environment.SetEnvironmentVariable("FMMANAGERPHOTO_ATUALIZACAO", "http://127.0.0.1:8000/latest.json");

var anfitriao = Anfitriao.Iniciar();
anfitriao.TempoReal = true;
string linha;
while ((linha = Console.ReadLine()) != null)
{
    if (linha.Trim().Length == 0 || linha.TrimStart().StartsWith('#')) continue;
    Console.WriteLine("> " + linha.Trim());
    try { anfitriao.Executar(linha); }
    catch (Exception e) { Console.WriteLine("erro: " + e.Message); }
    Console.Write(anfitriao.Tela());
}
