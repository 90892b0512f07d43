// Stands in for the chat relay that the chat window talks to (MainWindow.ApiCall): one route,
// POST /chat, with a room for each topic and server, kept in memory.
var app = WebApplication.CreateBuilder(args).Build();
string token = app.Configuration["token"];
var rooms = new Dictionary<(string Topic, string JobId), Room>();

app.MapPost("/chat", (HttpRequest request, ChatRequest body) =>
{
    if (request.Headers.Authorization != $"Bearer {token}") return Results.Unauthorized();
    lock (rooms)
    {
        if (!rooms.TryGetValue((body.topic, body.job_id), out var room)) rooms[(body.topic, body.job_id)] = room = new Room();
        var now = DateTime.UtcNow;
        // A user's first request starts at the end of the room, so older lines are not sent.
        int from = room.Users.TryGetValue(body.user_id, out var user) ? user.Next : room.Lines.Count;
        if (body.message != "POLLING") room.Lines.Add((body.user_id, $"{body.username}: {body.message}"));
        var data = room.Lines.Skip(from).Where(l => l.UserId != body.user_id).Select(l => l.Text).ToList();
        room.Users[body.user_id] = (body.username, now, room.Lines.Count);
        var active = room.Users.Values.Where(u => now - u.LastSeen <= TimeSpan.FromSeconds(10)).Select(u => new { username = u.Username }).ToList();
        return Results.Json(new { data, active_count = active.Count, active_users = active });
    }
});

app.Run();

record ChatRequest(long user_id, string username, string job_id, string message, string topic);

class Room
{
    public List<(long UserId, string Text)> Lines { get; } = new();
    public Dictionary<long, (string Username, DateTime LastSeen, int Next)> Users { get; } = new();
}
