using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;
using Npgsql;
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

    // Uploads a book by the run's author, as a logged-in admin does, to uploadImage or Restore/{id}.
    Task<string> Upload(string path, string fileName, string name, int category, int price)
    {
        var form = new MultipartFormDataContent { { new ByteArrayContent(new byte[] { 1, 2, 3 }), "file", fileName } };
        foreach (var (key, value) in new[] { ("Name", name), ("Author", "Author" + Run), ("Edition", "2nd"), ("Description", "A book"),
            ("ISBN", "123"), ("Publisher", "Pub"), ("Category", category.ToString()), ("Price", price.ToString()) })
        {
            form.Add(new StringContent(value), key);
        }
        return Send(path, form);
    }

    async Task<int> Bid(string name) => JsonDocument.Parse(await Get("Home/getItem?id=" + name)).RootElement.GetProperty("Bid").GetInt32();

    static string Sql(string query, string value = "")
    {
        using var connection = new NpgsqlConnection(Environment.GetEnvironmentVariable("SHOP_DB") ?? "Host=127.0.0.1;Database=bookshop;Username=bookshop;Password=bookshop");
        connection.Open();
        using var command = new NpgsqlCommand(query, connection);
        command.Parameters.AddWithValue("p", value);
        return command.ExecuteScalar()?.ToString();
    }

    // Alpha (category 1, price 10) and Beta (category 2, price 20), both by the run's author, uploaded once.
    static readonly string Alpha = "Alpha" + Run, Beta = "Beta" + Run;
    static readonly Lazy<Task> books = new Lazy<Task>(async () =>
    {
        var admin = new ShopTests();
        await admin.LogInAsAdmin();
        Sql("SELECT nextval('\"Authors_Aid_seq\"')"); // a gap in the author ids, as a failed insert leaves
        await admin.Upload("Home/uploadImage", Alpha + ".png", Alpha, 1, 10);
        await admin.Upload("Home/uploadImage", Beta + ".png", Beta, 2, 20);
    });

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

    [Fact]
    public async Task UploadSavesBooksWithTheirImageAndTheirAuthorsAid()
    {
        await books.Value;
        await LogInAsAdmin();
        Assert.Contains("/Home/uploadImage", await Get("Home/upload"));
        Assert.Contains(Alpha + " 10", await Get("Home/category1/1"));
        Assert.Contains(Beta + " 20", await Get("Home/category1/2"));
        Assert.Equal(new byte[] { 1, 2, 3 }, await client.GetByteArrayAsync("images/" + Beta + ".png"));
        string aid = Sql("SELECT string_agg(\"Aid\"::text, ',') FROM \"Authors\" WHERE \"Name\" = @p", "Author" + Run);
        Assert.Equal(aid + "," + aid, Sql("SELECT string_agg(\"Aid\"::text, ',') FROM \"Books\" WHERE \"Name\" LIKE '%' || @p", Run));
    }

    [Fact]
    public async Task UploadOfAFileThatIsNotAnImageSavesNothing()
    {
        await LogInAsAdmin();
        Assert.Contains("/Home/uploadImage", await Upload("Home/uploadImage", "notes.txt", "Text" + Run, 1, 5));
        Assert.Equal("false", await Get("Home/getItem?id=Text" + Run));
    }

    [Fact]
    public async Task AdminPagesWithoutAdminLogInShowLogIn()
    {
        foreach (string page in new[] { await Get("Home/upload"), await Post("Home/uploadImage"), await Get("Home/editBook/1"), await Get("Home/deleteBook/1") })
        {
            Assert.Contains("<h1>Log in</h1>", page);
        }
    }

    [Fact]
    public async Task EditBookChangesItsNameAndPrice()
    {
        await books.Value;
        await LogInAsAdmin();
        await Upload("Home/uploadImage", "g" + Run + ".png", "Gamma" + Run, 3, 30);
        int bid = await Bid("Gamma" + Run);
        string form = await Get("Home/editBook/" + bid);
        Assert.Contains("value=\"Gamma" + Run + "\"", form);
        Assert.Contains("value=\"30\"", form);
        Assert.Contains("<h1>Admin</h1>", await Upload("Home/Restore/" + bid, "d" + Run + ".png", "Delta" + Run, 3, 40));
        string list = await Get("Home/category1/3");
        Assert.Contains("Delta" + Run + " 40", list);
        Assert.DoesNotContain("Gamma" + Run, list);
    }

    [Fact]
    public async Task DeleteBookTakesItOffTheList()
    {
        await books.Value;
        await LogInAsAdmin();
        await Upload("Home/uploadImage", "o" + Run + ".png", "Omega" + Run, 3, 50);
        Assert.Contains("<h1>Admin</h1>", await Get("Home/deleteBook/" + await Bid("Omega" + Run)));
        Assert.DoesNotContain("Omega" + Run, await Get("Home/category1/3"));
    }
}
