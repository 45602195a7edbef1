/*
 * Exercises team and database-source sharing end to end. A team bundle is encrypted to a file,
 * read back through ImportFile.Read, compared with local sessions by TeamImport and applied. A
 * source file is written and merged with local settings. Sync timing, per-server forwarding
 * exceptions and column detection are checked on fixed data. The last test builds a throwaway
 * database on a local MariaDB at port 33306 and reads tables, samples and a full server list from
 * it.
 */
using System.Security.Cryptography;
using MySqlConnector;
using RalviTec.Core.Localization;
using RalviTec.Core.Sessions;
using RalviTec.Core.Ssh;
using RalviTec.Core.Team;

namespace RalviTec.Tests;

/// <summary>Team files, shared database sources, and server lists read from MariaDB.</summary>
public class TeamTests
{
    /// <summary>
    /// Each call yields a fresh GUID-named path in TestData.Folder, so tests and repeated runs
    /// never read one another's files.
    /// </summary>
    private static string NewPath(string extension) => Path.Combine(TestData.Folder, Guid.NewGuid() + extension);

    [Fact]
    public void TeamBundleTravelsAndImportsAsNewChangedAndSame()
    {
        // The credential carries a key file and passphrase. The assertions further down show these
        // two fields are dropped on export, while user and password travel because
        // includePasswords is true.
        var credential = new Credential { Name = "ops", User = "admin", Password = "pw", KeyFile = "/home/me/.ssh/id", KeyPassphrase = "kp" };
        var jump = new SessionProfile { Name = "jump", Host = "jump.example", User = "admin", CredentialId = credential.Id, KeyFile = "/k" };
        // web reaches its host through jump, yet only web and db are selected. Create must pull
        // jump in as a dependency, which the check of the three ids confirms.
        var web = new SessionProfile { Name = "web", Host = "web.example", Port = 2222, User = "admin", JumpSessionId = jump.Id, Folder = "Prod" };
        var db = new SessionProfile { Name = "db", Host = "db.example", User = "root", Tunnels = [new Tunnel(TunnelKind.Dynamic, 1080)] };
        var hosts = new KnownHosts(NewPath(".json"));
        var webKey = new HostKey("ssh-ed25519", Convert.ToBase64String(RandomNumberGenerator.GetBytes(51)));
        // Trusting web's key here lets TrustHosts at the end show that the key travelled inside
        // the bundle.
        hosts.Trust(web.Host, web.Port, webKey);

        var bundle = TeamBundle.Create([web, db], [jump, web, db], [credential], hosts, includeUsers: true, includePasswords: true);
        var file = NewPath(TeamFile.Extension);
        TeamFile.Write(file, bundle, "team password 1");

        // Both a wrong password and a single changed bit must fail with a CryptographicException,
        // so tampering is detected rather than read as data.
        Assert.ThrowsAny<CryptographicException>(() => ImportFile.Read(file, "wrong password"));
        var damaged = NewPath(TeamFile.Extension);
        var bytes = File.ReadAllBytes(file);
        // XOR with 1 flips only the lowest bit of the final byte.
        bytes[^1] ^= 1;
        File.WriteAllBytes(damaged, bytes);
        Assert.ThrowsAny<CryptographicException>(() => ImportFile.Read(damaged, "team password 1"));

        var read = ImportFile.Read(file, "team password 1");
        Assert.Null(read.Sources);
        var team = read.Team!;
        // Both sides are sorted because the bundle's session order isn't part of the contract.
        Assert.Equal(new[] { web.Id, jump.Id, db.Id }.Order(), team.Sessions.Select(s => s.Id).Order());
        // Every session arrives without a key file, including jump, whose KeyFile was "/k".
        Assert.All(team.Sessions, s => Assert.Null(s.KeyFile));
        var sent = Assert.Single(team.Credentials);
        Assert.Equal(("admin", "pw", null, null), (sent.User, sent.Password, sent.KeyFile, sent.KeyPassphrase));

        // Here: db as it was sent, with its tunnels, web on another port, no jump host yet.
        var localWeb = web with { Port = 22 };
        // Incoming sessions are matched to local ones by Id. jump is absent locally (New), web
        // differs only in port (Changed), and db is identical (Same).
        var import = new TeamImport(team, [localWeb, db], []);
        var states = import.Items.ToDictionary(i => i.Session.Id, i => i.State);
        Assert.Equal(TeamState.New, states[jump.Id]);
        Assert.Equal(TeamState.Changed, states[web.Id]);
        Assert.Equal(TeamState.Same, states[db.Id]);
        // OldAddress keeps the local address of a changed session, here localWeb's with port 22.
        Assert.Equal(localWeb.Address, import.Items.Single(i => i.Session.Id == web.Id).OldAddress);

        // Only web is chosen, yet jump is merged as well because web uses it as its jump host. The
        // credential comes along because jump refers to it.
        var (sessions, credentials, merged) = import.Apply([web.Id]);
        Assert.Equal([web.Id, jump.Id], merged.Select(s => s.Id));
        var newWeb = sessions.Single(s => s.Id == web.Id);
        // The applied web takes the incoming port and folder, and ForwardConfirm is true although
        // the sent profile never set it.
        Assert.Equal((2222, "Prod", true), (newWeb.Port, newWeb.Folder, newWeb.ForwardConfirm));
        Assert.Equal(credential.Id, Assert.Single(credentials).Id);
        Assert.Equal(credential.Id, sessions.Single(s => s.Id == jump.Id).CredentialId);

        // A fresh known-hosts store receives keys only for the merged sessions, and web's key must
        // arrive unchanged.
        var mine = new KnownHosts(NewPath(".json"));
        import.TrustHosts(mine, merged);
        Assert.Equal(webKey, mine.Find(web.Host, web.Port));
    }

    /// <summary>
    /// Every source points at the local MariaDB on port 33306 with TLS off, the same server
    /// Inventory connects to as admin.
    /// </summary>
    private static ServerSource Source(string database, string user, string password) => new()
    {
        Name = "inventory", Host = "127.0.0.1", Port = 33306, Database = database, User = user, Password = password,
        Tls = DatabaseTls.Off,
    };

    [Fact]
    public void SourceFileIsWrittenAndMergedKeepingLocalSettings()
    {
        // SyncMinutes, ForwardConfirm and Table are local settings the merge must keep. The
        // exported copy is renamed so the name visibly comes from the file.
        var local = Source("inv", "reader", "local pw") with { SyncMinutes = 15, ForwardConfirm = false, Table = "servers" };
        var file = NewPath(SourceFile.Extension);
        SourceFile.Write(file, [local with { Name = "inventory 2" }], includePasswords: false, "source password");

        var read = ImportFile.Read(file, "source password");
        Assert.Null(read.Team);
        var incoming = Assert.Single(read.Sources!);
        // With includePasswords false the password arrives empty, and SyncMinutes arrives as 60
        // rather than the local 15, so the interval isn't carried in the file.
        Assert.Equal(("inventory 2", "", 60, false), (incoming.Name, incoming.Password, incoming.SyncMinutes, incoming.ForwardAgent));

        // For the same host, the merge takes the incoming name but keeps the local password,
        // interval and ForwardConfirm.
        var merged = Assert.Single(SourceFile.Merge([local], read.Sources!));
        Assert.Equal(("inventory 2", "local pw", 15, false), (merged.Name, merged.Password, merged.SyncMinutes, merged.ForwardConfirm));
        // Once the host differs, the local password is not carried over and ForwardConfirm falls
        // back to true.
        var moved = Assert.Single(SourceFile.Merge([local], [incoming with { Host = "db.example" }]));
        Assert.Equal(("", true), (moved.Password, moved.ForwardConfirm));
    }

    [Fact]
    public void ServerSyncIsDuePerIntervalAndWaitsAfterAFailure()
    {
        var source = Source("inv", "reader", "") with { SyncMinutes = 30 };
        var now = new DateTime(2026, 12, 15, 12, 0, 0);
        // With no history a sync is due. After a success it waits the full SyncMinutes: 29 minutes
        // is too early, 30 is enough.
        Assert.True(ServerSync.IsDue(source, null, null, now));
        Assert.False(ServerSync.IsDue(source, now.AddMinutes(-29), null, now));
        Assert.True(ServerSync.IsDue(source, now.AddMinutes(-30), null, now));
        // After a failure it waits five minutes whatever the interval: 4 minutes is too early, 5
        // is enough.
        Assert.False(ServerSync.IsDue(source, null, now.AddMinutes(-4), now));
        Assert.True(ServerSync.IsDue(source, null, now.AddMinutes(-5), now));
        // With SyncMinutes 0, a success five minutes earlier doesn't hold the sync back.
        Assert.True(ServerSync.IsDue(source with { SyncMinutes = 0 }, now.AddMinutes(-5), null, now));
    }

    [Fact]
    public void ForwardingChoiceOfOneServerIsKeptOnceAsAnException()
    {
        var server = Guid.NewGuid();
        // ForwardAgent is on by default, so switching one server off records that server as an
        // exception.
        var off = Source("inv", "reader", "").WithForwarding(server, false);
        Assert.False(off.Forwards(server));
        Assert.True(off.Forwards(Guid.NewGuid()));
        // Setting the server back to the source's default removes the exception instead of adding
        // another.
        Assert.Empty(off.WithForwarding(server, true).ForwardExceptions);
        // With ForwardAgent off, allowing one server makes it the exception, and repeating the
        // call doesn't add a duplicate.
        var only = (off with { ForwardAgent = false }).WithForwarding(server, true).WithForwarding(server, true);
        Assert.Equal([server], only.ForwardExceptions);
        Assert.False(only.Forwards(Guid.NewGuid()));
    }

    [Fact]
    public void ColumnDetectorMapsHeadersAndCells()
    {
        var rows = new ServerRows(["id", "Bezeichnung", "IP-Adresse", "ssh_port", "Passwort", "Umgebung", "col7"],
        [
            ["1", "web one", "10.0.0.1", "22", "secret", "prod", "the main web server of the shop"],
            ["2", "db two", "10.0.0.2", "2222", "secret", "test", "database for the test systems"],
            ["3", "mail", "mail.example.org", "22", "secret", "wartung", "mail relay in the other room"],
        ]);
        // Headers and cell contents together decide the mapping. Host comes from the addresses,
        // Port from the numbers, State from values like prod or test, and Note from the long
        // free-text col7. The password column is never mapped.
        var map = ColumnDetector.Detect(rows);
        Assert.Equal("IP-Adresse", map[ServerField.Host]);
        Assert.Equal("ssh_port", map[ServerField.Port]);
        Assert.Equal("Bezeichnung", map[ServerField.Name]);
        Assert.Equal("Umgebung", map[ServerField.State]);
        Assert.Equal("col7", map[ServerField.Note]);
        Assert.DoesNotContain("Passwort", map.Values);
        // Recognize trims and ignores case, so " Wartung " is Maintenance, and any unknown word is
        // Other.
        Assert.Equal(StateKind.Maintenance, ServerStates.Recognize(" Wartung "));
        Assert.Equal(StateKind.Other, ServerStates.Recognize("whatever"));
    }

    /// <summary>A database of the test's own on the local MariaDB, with a read-only user.</summary>
    private static async Task<ServerSource> Inventory()
    {
        // Twelve hex digits make the name unique per run. It also serves as the read-only user's
        // name.
        var database = "inv_" + Guid.NewGuid().ToString("N")[..12];
        await using var admin = new MySqlConnection("Server=127.0.0.1;Port=33306;User ID=ralviadmin;Password=Admin-Pass-2026;SslMode=None");
        await admin.OpenAsync();
        // There are 205 rows, more than the sample limit of 200. Even i gives port 22 (102 rows),
        // and every third row is prod.
        var values = string.Join(",", Enumerable.Range(1, 205).Select(i =>
            $"('host{i}.example.org', {(i % 2 == 0 ? 22 : 2222)}, 'srv {i}', '{(i % 3 == 0 ? "prod" : "test")}', 'pw{i}')"));
        await using (var create = new MySqlCommand(
            $"CREATE DATABASE {database}; USE {database};" +
            "CREATE TABLE servers (hostname VARCHAR(100), ssh_port INT, name VARCHAR(100), stage VARCHAR(20), password VARCHAR(50));" +
            "CREATE TABLE other (x INT);" +
            $"INSERT INTO servers VALUES {values};" +
            $"CREATE USER IF NOT EXISTS '{database}'@'127.0.0.1' IDENTIFIED BY 'read only pw';" +
            $"GRANT SELECT ON {database}.* TO '{database}'@'127.0.0.1';", admin))
            await create.ExecuteNonQueryAsync();
        // The source logs in as the user that holds only SELECT on this database.
        return Source(database, database, "read only pw");
    }

    [Fact]
    public async Task ServerListIsReadFromMariaDb()
    {
        var source = await Inventory();
        var tables = await ServerDatabase.TablesAsync(source);
        // Tables come back sorted, and LikelyTable picks servers over other.
        Assert.Equal(["other", "servers"], tables);
        Assert.Equal("servers", ServerDatabase.LikelyTable(tables));

        var sample = await ServerDatabase.SampleAsync(source with { Table = "servers" });
        // The password column is left out of the sample, and 205 rows are capped at 200 with
        // Truncated set.
        Assert.Equal(["hostname", "ssh_port", "name", "stage"], sample.Columns);
        Assert.Equal(200, sample.Rows.Count);
        Assert.True(sample.Truncated);

        // A custom query gets the same treatment: password is dropped, and the 102 even rows stay
        // under the cap, so Truncated is false.
        var queried = await ServerDatabase.SampleAsync(source with { Query = "SELECT hostname, password FROM servers WHERE ssh_port = 22" });
        Assert.Equal(["hostname"], queried.Columns);
        Assert.Equal(102, queried.Rows.Count);
        Assert.False(queried.Truncated);
        Texts.Use("en");
        // A second statement after a semicolon makes SampleAsync throw ArgumentException.
        await Assert.ThrowsAsync<ArgumentException>(() => ServerDatabase.SampleAsync(source with { Query = "SELECT 1; DROP TABLE servers" }));

        // The mapping detected from the sample drives LoadAsync, which reads all 205 rows without
        // the sample cap.
        var mapped = source with { Table = "servers", Columns = ColumnDetector.Detect(sample) };
        Assert.Equal("hostname", mapped.Columns[ServerField.Host]);
        var list = await ServerDatabase.LoadAsync(mapped);
        Assert.Equal(205, list.Servers.Count);
        var one = list.Servers.Single(s => s.Host == "host3.example.org");
        // For host3, i = 3 is odd, giving port 2222, and 3 % 3 == 0 gives "prod", which maps to
        // Production.
        Assert.Equal(("srv 3", 2222, StateKind.Production), (one.Name, one.Port, one.Kind));
    }
}
