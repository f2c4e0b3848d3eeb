// Stand-in for the course file server: GET /file/serve/{name} answers the folder {name} of the
// course folder given as the first argument, zipped at each request.
using System.IO.Compression;

var courseFolder = Path.GetFullPath(args.Length > 0 ? args[0] : ".");
var app = WebApplication.Create();

app.MapGet("/file/serve/{name}", (string name) =>
{
    var folder = Path.Combine(courseFolder, name);
    if (!Directory.Exists(folder))
        return Results.Text("No such course file: " + name, statusCode: 404);
    var zip = new MemoryStream();
    ZipFile.CreateFromDirectory(folder, zip);
    zip.Position = 0;
    return Results.File(zip, "application/zip", name + ".zip");
});

app.Run("http://localhost:5000");
