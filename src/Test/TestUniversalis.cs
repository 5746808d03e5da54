/*
 * Console check that calls the Universalis v2 endpoint directly, with its own HttpClient and
 * System.Text.Json, for five fixed item ids on one datacenter. For each item it prints the latest
 * sale, the quantity-weighted average sale price, the cheapest listing and that listing's price
 * with tax spread per unit. Items run one at a time with a one-second pause between them. Any
 * exception for an item is printed, and the loop moves on to the next id.
 */
using System;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;
using System.Collections.Generic;
using DraraVik.Models;

namespace DraraVik.Test;

public class TestUniversalis
{
    private static readonly HttpClient httpClient = new HttpClient();

    public static async Task Main(string[] args)
    {
        Console.WriteLine("🔍 Probando conexión con Universalis...");
        
        // Probar con algunos items comunes
        var testItemIds = new List<int> { 17, 19, 13, 5333, 25183 }; // IDs comunes
        var datacenter = "Chaos";
        
        foreach (var itemId in testItemIds)
        {
            await TestSingleItem(itemId, datacenter);
            // Keeps the sequential calls to at most about one per second.
            await Task.Delay(1000); // Esperar 1 segundo entre peticiones
        }
        
        Console.WriteLine("\n✅ Prueba completada. Presiona cualquier tecla para salir...");
        // Waits for a key press so the output stays on screen.
        Console.ReadKey();
    }
    
    private static async Task TestSingleItem(int itemId, string datacenter)
    {
        try
        {
            // Probar con endpoint v2
            var url = $"https://universalis.app/api/v2/{datacenter}/{itemId}?entries=10";
            Console.WriteLine($"\n📡 Consultando: {url}");
            
            var response = await httpClient.GetStringAsync(url);
            var data = JsonSerializer.Deserialize<UniversalisItemData>(response);
            
            if (data != null)
            {
                Console.WriteLine($"✅ Item {itemId}:");
                
                if (data.recentHistory != null && data.recentHistory.Count > 0)
                {
                    // Treats the first history entry as the latest sale.
                    var latestSale = data.recentHistory[0];
                    Console.WriteLine($"   📈 Última venta: {latestSale.pricePerUnit:N0} gil (cantidad: {latestSale.quantity})");
                    Console.WriteLine($"   📊 Historial: {data.recentHistory.Count} ventas recientes");
                    
                    // Calcular precio promedio
                    long totalValue = 0;
                    int totalQuantity = 0;
                    foreach (var sale in data.recentHistory)
                    {
                        totalValue += sale.pricePerUnit * sale.quantity;
                        totalQuantity += sale.quantity;
                    }
                    // The average is weighted by quantity and uses integer division. For example,
                    // 2 sold at 100 and 1 sold at 130 gives 330 / 3 = 110, and any fraction is
                    // dropped. A total quantity of zero gives 0.
                    var averagePrice = totalQuantity > 0 ? totalValue / totalQuantity : 0;
                    Console.WriteLine($"   💰 Precio promedio: {averagePrice:N0} gil");
                }
                else
                {
                    Console.WriteLine("   ⚠️ Sin historial de ventas");
                }
                
                if (data.listings != null && data.listings.Count > 0)
                {
                    // Scans linearly for the lowest pricePerUnit, starting from the first listing;
                    // on a tie the earlier listing is kept.
                    var cheapestListing = data.listings[0];
                    foreach (var listing in data.listings)
                    {
                        if (listing.pricePerUnit < cheapestListing.pricePerUnit)
                        {
                            cheapestListing = listing;
                        }
                    }
                    
                    Console.WriteLine($"   🏪 Listings: {data.listings.Count} disponibles");
                    Console.WriteLine($"   💸 Más barato: {cheapestListing.pricePerUnit:N0} gil (cantidad: {cheapestListing.quantity})");
                    Console.WriteLine($"   🏛️ Impuesto: {cheapestListing.tax:N0} gil");
                    
                    // Calcular precio con impuestos
                    var priceWithTax = cheapestListing.pricePerUnit + (cheapestListing.tax / Math.Max(1, cheapestListing.quantity));
                    Console.WriteLine($"   💳 Con impuestos: {priceWithTax:N0} gil");
                }
                else
                {
                    Console.WriteLine("   ⚠️ Sin listings disponibles");
                }
            }
            else
            {
                Console.WriteLine($"❌ Item {itemId}: No se pudo deserializar la respuesta");
            }
        }
        catch (Exception ex)
        {
            Console.WriteLine($"❌ Item {itemId}: Error - {ex.Message}");
        }
    }
}
