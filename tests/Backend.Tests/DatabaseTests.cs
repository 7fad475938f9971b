/*
 * Runs AppDb, HistoryDb and LoadConfig against SQLite files in a temporary folder that each test
 * instance makes and Dispose deletes. The topic test fills an Mqtt table by hand and reads it back
 * through AppDb's patterns. The history test writes through HistoryDb's queue, waits on its reads,
 * saves, and then opens the file read-only to count rows. The loader test gives the console empty
 * input and expects no app to be chosen.
 */
using Microsoft.Data.Sqlite;
using Shared.Database;
using Xunit;

namespace Backend.Tests;

/// <summary>
/// The database layer on files of its own: retained-topic filters, history tables kept in the
/// file, and the choice of app when there is no console to ask.
/// </summary>
public class DatabaseTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("database-tests").FullName;

    public void Dispose()
    {
        // Pooled connections can still hold a file open, so the pools are cleared before the
        // folder is deleted.
        SqliteConnection.ClearAllPools();
        Directory.Delete(_dir, true);
    }

    [Fact]
    public void Topic_filters_hold_plus_to_one_level_and_take_brackets_literally()
    {
        string file = Path.Combine(_dir, "app.db");
        // Pooling=False closes the file fully when this block ends, before AppDb opens it.
        using (var db = new SqliteConnection($"Data Source={file};Pooling=False"))
        {
            db.Open();
            ProgramHost.Sql(db, "CREATE TABLE Mqtt (Topic TEXT PRIMARY KEY, Payload TEXT, QoS INTEGER);");
            // Zones/1/9/Name has two levels where + stands and must not match. Zones//Name has an
            // empty level and must match. Tag/a[]b must not match the pattern Tag/a[b.
            foreach (var topic in new[] { "Zones/1/Name", "Zones/1/9/Name", "Zones//Name", "Tag/a[b", "Tag/a[]b" })
                ProgramHost.Sql(db, "INSERT INTO Mqtt (Topic, Payload, QoS) VALUES ($t, 'x', 0);", ("$t", topic));
        }
        using var appDb = new AppDb(file);
        // Order() fixes the key order: '/' sorts before '1', so Zones//Name comes first.
        Assert.Equal(new[] { "Zones//Name", "Zones/1/Name" }, appDb.GetWithPattern("Zones/+/Name").Keys.Order());
        Assert.Equal(new[] { "Tag/a[b" }, appDb.GetWithPattern("Tag/a[b").Keys);
    }

    [Fact]
    public void History_saved_twice_keeps_each_row_once_stores_text_and_forgets_a_removed_topic()
    {
        string file = Path.Combine(_dir, "history.db");
        using (var history = new HistoryDb(file))
        {
            history.RegisterTopic("Sensors/Note", "string");
            history.RegisterTopic("Sensors/T1", "double");
            history.RegisterTopic("Sensors/Old", "double");
            history.StoreData("Sensors/Note", "door open");
            history.StoreData("Sensors/T1", 21.5);
            // Writes are queued; the note is written before the reading.
            Until(() => history.GetHistoryData("Sensors/T1", DateTime.MinValue, DateTime.MaxValue).Contains("21.5"));
            history.SaveChangesToFile();
            // Saving a second time must not copy the rows again; the count of one below checks
            // this.
            history.SaveChangesToFile();

            history.RemoveTopic("Sensors/Old");
            // The queued drop of its table comes before the queued delete from the index: wait for the index.
            Until(() => Thrown(() => history.GetHistoryData("Sensors/Old", DateTime.MinValue, DateTime.MaxValue)).Contains("not found in TopicIndex"));
            history.SaveChangesToFile();
        }

        using var db = new SqliteConnection($"Data Source={file};Mode=ReadOnly;Pooling=False");
        db.Open();
        string? Scalar(string sql) { using var cmd = new SqliteCommand(sql, db); return cmd.ExecuteScalar()?.ToString(); }
        Assert.Equal("1", Scalar("SELECT COUNT(*) FROM Sensors_T1;"));
        Assert.Equal("door open", Scalar("SELECT Value FROM Sensors_Note;"));
        // The inner ORDER BY fixes group_concat's order, and Sensors/Old must be gone from
        // TopicIndex.
        Assert.Equal("Sensors/Note,Sensors/T1", Scalar("SELECT group_concat(TopicName, ',') FROM (SELECT TopicName FROM TopicIndex ORDER BY TopicName);"));
    }

    [Fact]
    public async Task Without_a_default_and_with_no_console_input_no_app_is_chosen()
    {
        Directory.CreateDirectory(ProgramHost.AppsDir);
        File.Delete(Path.Combine(ProgramHost.AppsDir, "config.json"));
        var apps = new[] { "NoInputA", "NoInputB" }.Select(name => Path.Combine(ProgramHost.AppsDir, name)).ToArray();
        foreach (var app in apps)
        {
            Directory.CreateDirectory(app);
            File.WriteAllText(Path.Combine(app, "app.db"), "");
        }
        var input = Console.In;
        Console.SetIn(new StringReader(""));
        try
        {
            // Runs on its own task, so a loader still waiting for input fails the test after ten
            // seconds instead of hanging it.
            var chosen = Task.Run(LoadConfig.LoadConfigFile);
            Assert.True(await Task.WhenAny(chosen, Task.Delay(10000)) == chosen, "the loader still asks");
            Assert.Equal("", await chosen);
        }
        finally
        {
            // Console.In is shared by the whole process, so it is put back whatever the outcome.
            Console.SetIn(input);
            foreach (var app in apps) Directory.Delete(app, true);
        }
    }

    private static string Thrown(Action action)
    {
        try { action(); return ""; }
        catch (Exception ex) { return ex.Message; }
    }

    private static void Until(Func<bool> condition)
    {
        // Polls up to 100 times at 50 ms, about five seconds, then asserts once more so that a
        // timeout fails here.
        for (int i = 0; i < 100 && !condition(); i++) Thread.Sleep(50);
        Assert.True(condition());
    }
}
