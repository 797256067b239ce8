namespace LuckyCharm.Core;

public static class LuckyCharmProtocol
{
    public const string Scheme = "luckycharm";

    public static bool TryParse(string? value, out LuckyCharmProtocolCommand command)
    {
        command = LuckyCharmProtocolCommand.Show;

        if (string.IsNullOrWhiteSpace(value) ||
            !Uri.TryCreate(value, UriKind.Absolute, out var uri) ||
            !string.Equals(uri.Scheme, Scheme, StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        string commandText;
        if (!string.IsNullOrWhiteSpace(uri.Host))
        {
            if (uri.AbsolutePath is not ("" or "/"))
            {
                return false;
            }

            commandText = uri.Host;
        }
        else
        {
            commandText = uri.AbsolutePath.Trim('/');
            if (commandText.Contains('/'))
            {
                return false;
            }
        }

        // Enum.TryParse also accepts numeric text such as "7", so IsDefined rejects values that
        // name no command.
        return Enum.TryParse(commandText, ignoreCase: true, out command) &&
            Enum.IsDefined(command);
    }
}
