using LuckyCharm.Core;

// Reads a luckycharm: URL from the command line and says which command it carries, then where a
// charm attaches on a 1920x1080 screen whose taskbar takes the bottom 40 px.
var url = args.FirstOrDefault() ?? "luckycharm://bless";
Console.WriteLine(LuckyCharmProtocol.TryParse(url, out var command)
    ? $"{url} -> {command}"
    : $"{url} is not a luckycharm: command");

var screen = new ScreenRect(0, 0, 1920, 1080);
var spot = TaskbarAttachmentLayout.Resolve(screen, screen with { Height = 1040 });
Console.WriteLine($"A charm attaches at ({spot.AnchorX}, {spot.AnchorY}) beside the {spot.Edge} taskbar.");
