// Stand-in for the licence server that the plug-in's licence code (TestDataPlugin) asks.
// It refuses every request: no serial number is ever accepted, no trial is granted or extended.
var builder = WebApplication.CreateBuilder(args);
builder.WebHost.UseUrls(builder.Configuration["urls"] ?? "http://127.0.0.1:5083");
var app = builder.Build();

app.MapPost("/licence/{action}", (string action) => Results.Json(new
{
    status = 0,
    message = $"The licence server refused the request ({action}): this shop holds no licence and no trial can be granted."
}, statusCode: StatusCodes.Status403Forbidden));

app.Run();
