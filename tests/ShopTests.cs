using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using Xunit;

// Talks HTTP to the running shop; one class, so the tests run one after another (the cart total is static).
public class ShopTests
{
    static readonly string Shop = Environment.GetEnvironmentVariable("SHOP_URL") ?? "http://127.0.0.1:8080/";

    readonly HttpClient client = new HttpClient(new HttpClientHandler { CookieContainer = new CookieContainer() }) { BaseAddress = new Uri(Shop) };

    static readonly string Run = Guid.NewGuid().ToString("N").Substring(0, 8);

    Task<string> Get(string path) => client.GetStringAsync(path);

    async Task<string> Send(string path, HttpContent content)
    {
        HttpResponseMessage response = await client.PostAsync(path, content);
        response.EnsureSuccessStatusCode();
        return await response.Content.ReadAsStringAsync();
    }

    Task<string> Post(string path, params string[] fields)
    {
        var form = new List<KeyValuePair<string, string>>();
        for (int i = 0; i < fields.Length; i += 2)
        {
            form.Add(new KeyValuePair<string, string>(fields[i], fields[i + 1]));
        }
        return Send(path, new FormUrlEncodedContent(form));
    }

    Task<string> LogInAsAdmin() => Post("Home/verify", "UserName", "Lannerel", "password", "<admin-password>");

    [Fact]
    public async Task HomePageShowsItsLinks()
    {
        string page = await Get("");
        foreach (string link in new[] { "/Home/category/1", "/Home/search", "/Home/showcart", "/Home/signup", "/Home/index2", "/Home/logout", "/Home/Contact" })
        {
            Assert.Contains(link, page);
        }
    }

    [Fact]
    public async Task SignUpSavesEachUserAndCheckTellsTakenNames()
    {
        string first = "ann" + Run, second = "ben" + Run;
        Assert.Contains("/Home/Add", await Get("Home/signup"));
        Assert.Equal("true", await Get("Home/check?username=" + first));
        await Post("Home/Add", "UserName", first, "Password", "pw1");
        await Post("Home/Add", "UserName", second, "Password", "pw2");
        Assert.Equal("false", await Get("Home/check?username=" + first));
        Assert.Contains("<h1>Bookshop</h1>", await Post("Home/verify", "UserName", first, "password", "pw1"));
        Assert.Contains("<h1>Bookshop</h1>", await Post("Home/verify", "UserName", second, "password", "pw2"));
    }

    [Fact]
    public async Task AdminLogInShowsAdminPageUntilLogOut()
    {
        Assert.Contains("/Home/verify", await Get("Home/index2"));
        Assert.Contains("/Home/upload", await LogInAsAdmin());
        Assert.Contains("<h1>Admin</h1>", await Get("Home/index"));
        Assert.Contains("/Home/category1/1", await Get("Home/admin"));
        await Get("Home/logout");
        Assert.Contains("<h1>Bookshop</h1>", await Get("Home/index"));
    }

    [Fact]
    public async Task WrongOrEmptyLogInShowsLogInAgain()
    {
        await Post("Home/Add", "UserName", "cy" + Run, "Password", "right");
        Assert.Contains("<h1>Log in</h1>", await Post("Home/verify", "UserName", "cy" + Run, "password", "wrong"));
        Assert.Contains("<h1>Log in</h1>", await Post("Home/verify", "UserName", "Lannerel", "password", "wrong"));
        Assert.Contains("<h1>Log in</h1>", await Post("Home/verify", "UserName", "", "password", ""));
    }
}
