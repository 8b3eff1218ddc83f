// Stands in for the nopCommerce host: starts the example site (http://127.0.0.1:5080 unless --urls says otherwise).
using NopHost;

var app = NopHostApp.Build(args);
app.Run();
