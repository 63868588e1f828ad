// Stand-in for every outside server App.Local calls; each server is one file beside this one.
var builder = WebApplication.CreateBuilder(args);
builder.WebHost.UseUrls("http://127.0.0.1:5180");
var app = builder.Build();
app.MapGitHost();
app.Run();
