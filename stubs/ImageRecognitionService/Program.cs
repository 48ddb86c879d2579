// Stand-in for the image-recognition web service: describes the posted picture by its size and main colour.
using System.Security.Cryptography;
using System.Text;
using System.Xml.Linq;
using StbImageSharp;

const string Key = "YOUR_ANALYZE_IMAGE_SECURITY_KEY";
var colours = new (string Name, int R, int G, int B)[]
{
   ("black", 0, 0, 0), ("white", 255, 255, 255), ("gray", 128, 128, 128), ("red", 255, 0, 0), ("green", 0, 128, 0),
   ("blue", 0, 0, 255), ("yellow", 255, 255, 0), ("cyan", 0, 255, 255), ("magenta", 255, 0, 255), ("orange", 255, 165, 0),
};

var app = WebApplication.Create();
app.Urls.Add($"http://127.0.0.1:{(args.Length > 0 ? args[0] : "5080")}");
app.MapPost("/api/v8/AnalyzeImage", async (HttpRequest request) =>
{
   string validation = request.Headers["X-Validation"].ToString();
   string expected = Convert.ToHexString(MD5.HashData(Encoding.ASCII.GetBytes(Key + validation)));
   if (request.Headers["X-Version"] != "1")
   {
      return Results.StatusCode(StatusCodes.Status410Gone);
   }
   if (validation.Length == 0 || request.Headers["X-Transaction"] != expected)
   {
      return Results.StatusCode(StatusCodes.Status403Forbidden);
   }
   var form = await request.ReadFormAsync();
   var file = form.Files["image"];
   if (file == null)
   {
      return Results.BadRequest();
   }
   using var data = new MemoryStream();
   await file.CopyToAsync(data);
   var image = ImageResult.FromMemory(data.ToArray(), ColorComponents.RedGreenBlue);
   // Each pixel votes for its nearest named colour.
   var votes = new int[colours.Length];
   for (int i = 0; i < image.Data.Length; i += 3)
   {
      votes[Enumerable.Range(0, colours.Length).MinBy(c => Math.Pow(image.Data[i] - colours[c].R, 2) + Math.Pow(image.Data[i + 1] - colours[c].G, 2) + Math.Pow(image.Data[i + 2] - colours[c].B, 2))]++;
   }
   string colour = colours[Array.IndexOf(votes, votes.Max())].Name;
   var answer = new XElement("AnalyzeImageResponse", new XAttribute("language", form["language"].ToString()),
      form["services"].ToString().Split(',').Select(service => new XElement("Result", new XAttribute("service", service),
         new XElement("Description", $"A picture {image.Width} by {image.Height} pixels, mostly {colour}."))));
   return Results.Content(answer.ToString(), "application/xml");
});
app.Run();
