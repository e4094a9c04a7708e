using System;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using Xunit;

// Talks HTTP to the running shop; one class, so the tests run one after another (the cart total is static).
public class ShopTests
{
    static readonly string Shop = Environment.GetEnvironmentVariable("SHOP_URL") ?? "http://127.0.0.1:8080/";

    readonly HttpClient client = new HttpClient(new HttpClientHandler { CookieContainer = new CookieContainer() }) { BaseAddress = new Uri(Shop) };

    Task<string> Get(string path) => client.GetStringAsync(path);

    [Fact]
    public async Task HomePageShowsItsLinks()
    {
        string page = await Get("");
        foreach (string link in new[] { "/Home/category/1", "/Home/search", "/Home/showcart", "/Home/signup", "/Home/index2", "/Home/logout", "/Home/Contact" })
        {
            Assert.Contains(link, page);
        }
    }
}
