/*
 * Takes one file and one folder through the isolated app storage: create, write, append, read
 * back, check existence and write time, refuse CreateNew on an existing file, then delete.
 */
using com.ixberel.portable.IsolatedStorage;
using System;
using System.IO;
using Xunit;

namespace Quantix.Tests
{
    public class IsolatedStorageTests
    {
        [Fact]
        public void CreatesWritesReadsAndDeletesFilesAndFolders()
        {
            // Composition must have run before the storage is looked up in
            // PortableSocketsComposer's container.
            Composition.EnsureComposed();
            var storage = com.ixberel.portable.sockets.PortableSocketsComposer.Container.GetInstance<IIsolatedAppStorage>();
            // A GUID name gives each run its own folder.
            var folder = "/quantix-tests-" + Guid.NewGuid().ToString("N");

            storage.CreateDirectory(folder);
            Assert.True(storage.DirectoryExists(folder));
            var file = folder + "/notes.txt";
            using (var writer = new StreamWriter(storage.CreateFile(file)))
            {
                writer.Write("first");
            }
            using (var stream = storage.OpenFile(file, EnumFileMode.Append))
            using (var writer = new StreamWriter(stream))
            {
                writer.Write(" second");
            }
            using (var reader = new StreamReader(storage.OpenFile(file, EnumFileMode.Open)))
            {
                Assert.Equal("first second", reader.ReadToEnd());
            }
            Assert.True(storage.FileExists(file));
            Assert.True((DateTimeOffset.Now - storage.GetLastWriteTime(file)).TotalMinutes < 1);
            // The file now exists, so CreateNew must fail with IOException rather than overwrite
            // it.
            Assert.Throws<IOException>(() => storage.OpenFile(file, EnumFileMode.CreateNew));

            // The file is deleted before the folder, leaving the folder empty.
            storage.DeleteFile(file);
            Assert.False(storage.FileExists(file));
            storage.DeleteDirectory(folder);
            Assert.False(storage.DirectoryExists(folder));
        }
    }
}
