// Stand-in for the outside servers the shop calls: the Syberex ID/SMS API and the DigiPay,
// SnappPay, TorobPay and ZarinPal payment providers. Everything is built in ProvidersApp.
namespace Providers;

public static class Program
{
    public static void Main(string[] args) => ProvidersApp.Build(args).Run();
}
