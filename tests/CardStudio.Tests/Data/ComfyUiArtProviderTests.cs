/*
 * Tests that ComfyUiArtProvider reports itself available when a ComfyServer answers on a local
 * port, and unavailable when nothing listens there. They also check that batch generation fills
 * art_path with PNG files for cards that lack art. Both tests get their port from FreePort, so the
 * server and the provider meet on the same unused loopback port.
 */
using System.Net;
using System.Net.Sockets;
using CardStudio.AI;
using CardStudio.Core.Models;
using ComfyUI.StandIn;

namespace CardStudio.Tests.Data;

public class ComfyUiArtProviderTests
{
    /// <summary>
    /// Binding to port 0 lets the OS choose an unused loopback port. The probe is disposed on
    /// return, which releases that number for the server or provider to bind.
    /// </summary>
    private static int FreePort()
    {
        using var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        return ((IPEndPoint)probe.LocalEndpoint).Port;
    }

    [Fact]
    public async Task GeneratesArtForEachCardAndSkipsCardsThatHaveIt()
    {
        using var temp = new TempFolder();
        var port = FreePort();
        using var server = new ComfyServer(port);
        var existing = temp.File("kept.png");
        File.WriteAllBytes(existing, [1, 2, 3]);
        var dataset = new Dataset { Columns = ["Name", "Faction"] };
        dataset.Rows.Add(new DatasetRow { Values = { ["Name"] = "Plasma Overload", ["Faction"] = "Cyber" } });
        dataset.Rows.Add(new DatasetRow { Values = { ["Name"] = "Aegis Protocol", ["Faction"] = "Arcane" } });
        // This row already has art_path pointing at an existing file, so the batch must leave it
        // alone. That is why the expected count is 2, not 3.
        dataset.Rows.Add(new DatasetRow { Values = { ["Name"] = "Kept", ["art_path"] = existing } });
        var output = temp.File("art");

        using var provider = new ComfyUiArtProvider($"http://127.0.0.1:{port}", null);
        Assert.True(await provider.IsAvailableAsync(CancellationToken.None));
        var made = await provider.BatchGenerateAsync(dataset, "card art, {Name}, {Faction} theme", output, true, null, CancellationToken.None);

        Assert.Equal(2, made);
        var first = dataset.Rows[0].GetValue("art_path");
        var second = dataset.Rows[1].GetValue("art_path");
        Assert.StartsWith(output, first);
        // Every generated file must begin with the PNG signature byte 0x89 followed by "PNG".
        Assert.Equal([0x89, (byte)'P', (byte)'N', (byte)'G'], File.ReadAllBytes(first)[..4]);
        // The two prompts differ ("Plasma Overload, Cyber" against "Aegis Protocol, Arcane"), so
        // the two images must differ.
        Assert.NotEqual(File.ReadAllBytes(first), File.ReadAllBytes(second));
        Assert.Equal(existing, dataset.Rows[2].GetValue("art_path"));
        Assert.Contains("art_path", dataset.Columns);
    }

    [Fact]
    public async Task IsNotAvailableWhenNothingListens()
    {
        using var provider = new ComfyUiArtProvider($"http://127.0.0.1:{FreePort()}", null);
        Assert.False(await provider.IsAvailableAsync(CancellationToken.None));
    }
}
