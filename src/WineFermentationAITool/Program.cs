// Serves the Razor Pages with in-memory session, which carries settings between forms.
var builder = WebApplication.CreateBuilder(args);
builder.Services.AddRazorPages();
builder.Services.AddDistributedMemoryCache();
builder.Services.AddSession();

var app = builder.Build();
app.UseSession();
app.MapRazorPages();
app.Run();
