/*
 * Reads and writes one binary file under the game's persistent path, with the caller supplying the
 * content through a BinaryWriter or BinaryReader callback that runs on a thread-pool task. A save
 * goes to a temporary file first, under a lock shared by all instances. A load reports whether the
 * file existed.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using UnityEngine;

[Serializable]
public class FileManager
{
    [SerializeField] private string relativePath = "Saves";
    [SerializeField] private string fileName = "default";
    [SerializeField] private string fileType = ".ledzip";

    /// <summary>
    /// Requires GameManager.instance to exist; with the default fields this resolves to
    /// Saves/default.ledzip under persistentPath.
    /// </summary>
    private string FullPath => Path.Combine(
        GameManager.instance.persistentPath,
        relativePath,
        fileName + fileType);

    public bool Exists => File.Exists(FullPath);

    /// <summary>
    /// Static, so saves from every FileManager instance run one at a time, not just saves to the
    /// same file.
    /// </summary>
    private static readonly object saveLock = new object();

    public async Task SaveAsync(Action<BinaryWriter> writeAction)
    {
        string path = FullPath;
        string directory = Path.GetDirectoryName(path);
        if (!Directory.Exists(directory))
            Directory.CreateDirectory(directory);

        await Task.Run(() =>
        {
            // Written beside the save first; only a complete write replaces the previous one. One
            // save at a time, so saves that overlap never write the same temp file.
            lock (saveLock)
            {
                string temp = path + ".tmp";
                using (var fs = new FileStream(temp, FileMode.Create))
                using (var writer = new BinaryWriter(fs))
                    writeAction(writer);
                File.Move(temp, path, true);
            }
        });
    }

    public async Task<bool> LoadAsync(Action<BinaryReader> readAction)
    {
        string path = FullPath;
        // A missing file returns false without running readAction; an exception thrown in
        // readAction reaches the awaiting caller.
        if (!File.Exists(path)) return false;

        await Task.Run(() =>
        {
            using var fs = new FileStream(path, FileMode.Open);
            using var reader = new BinaryReader(fs);
            readAction(reader);
        });

        return true;
    }

    public bool Delete()
    {
        string path = FullPath;
        if (File.Exists(path))
        {
            File.Delete(path);
            return true;
        }
        return false;
    }

    public string GetPath() => FullPath;
}
