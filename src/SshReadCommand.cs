/*
 * Creates and runs a remote command with an eight-second timeout and returns it for the caller to
 * read and dispose; it disposes the command itself if execution throws.
 */
using Renci.SshNet;
using System;

namespace ZenveTro;

internal static class SshReadCommand
{
    internal static SshCommand Run(SshClient client, string text)
    {
        var command = client.CreateCommand(text);
        command.CommandTimeout = TimeSpan.FromSeconds(8);
        try
        {
            command.Execute();
            return command;
        }
        catch
        {
            command.Dispose();
            throw;
        }
    }
}
