/*
 * Checks two file helpers. DBFileManager takes a path plus a root folder and an email on each
 * call, while DBKeyManager takes only paths. Both return a bool or the value read, and leave a
 * message in m_strError when a call fails. LatestFile picks among key files by the timestamp in
 * their names. Each class's DeleteEmail removes one user's data: a folder for DBFileManager and
 * table rows for DBKeyManager.
 */
using System;
using System.IO;
using KHelperFunctions;
using Xunit;

namespace Backend.Tests
{
    public class FileStoreTests
    {
        [Fact]
        public void DBFileManagerWritesReadsRenamesAndDeletes()
        {
            string strFolder = TestPaths.NewFolder("mailstore");
            // The email and inbox folders are not created beforehand, so the write succeeds only
            // if it creates them.
            string strText = Path.Combine(strFolder, "ann@example.com", "inbox", "list.txt");
            string strBytes = Path.Combine(strFolder, "ann@example.com", "data.bin");
            DBFileManager objFiles = new DBFileManager();

            Assert.True(objFiles.WriteAllText(strText, strFolder, "ann@example.com", "hello"));
            Assert.True(objFiles.WriteAllBytes(strBytes, strFolder, "ann@example.com", new byte[] { 9, 8, 7 }));
            Assert.Equal("hello", objFiles.ReadAllText(strText, strFolder, "ann@example.com"));
            Assert.Equal(new byte[] { 9, 8, 7 }, objFiles.ReadAllBytes(strBytes, strFolder, "ann@example.com"));
            Assert.True(objFiles.FileExists(strText, strFolder, "ann@example.com"));

            string strRenamed = strText + ".old";
            // Rename takes the full new path, and the old name must no longer exist afterwards.
            Assert.True(objFiles.FileRename(strText, strFolder, "ann@example.com", strRenamed));
            Assert.False(objFiles.FileExists(strText, strFolder, "ann@example.com"));
            Assert.True(objFiles.FileDelete(strRenamed, strFolder, "ann@example.com"));
            Assert.False(File.Exists(strRenamed));

            string strSub = Path.Combine(strFolder, "ann@example.com", "sub", "deeper");
            Assert.True(objFiles.DirectoryCreate(strSub, strFolder, "ann@example.com"));
            Assert.True(objFiles.DirectoryExists(strSub, strFolder, "ann@example.com"));
            // Deleting the parent of the created path also removes the nested folder, so the
            // delete is recursive.
            Assert.True(objFiles.DirectoryDelete(Path.GetDirectoryName(strSub), strFolder, "ann@example.com"));
            Assert.False(objFiles.DirectoryExists(strSub, strFolder, "ann@example.com"));

            // DeleteEmail removes the whole folder named after the email under the root.
            Assert.True(objFiles.DeleteEmail(strFolder, "ann@example.com"));
            Assert.False(Directory.Exists(Path.Combine(strFolder, "ann@example.com")));
        }

        [Fact]
        public void DBFileManagerFailureLeavesItsMessage()
        {
            string strFolder = TestPaths.NewFolder("mailstore-fail");
            DBFileManager objFiles = new DBFileManager();
            // A failed text read returns an empty string and leaves a message in m_strError.
            Assert.Equal("", objFiles.ReadAllText(Path.Combine(strFolder, "missing.txt"), strFolder, "x"));
            Assert.NotEqual("", objFiles.m_strError);
            // A failed byte read returns null rather than an empty array.
            Assert.Null(objFiles.ReadAllBytes(Path.Combine(strFolder, "missing.bin"), strFolder, "x"));
            Assert.False(objFiles.DeleteEmail(strFolder, "nobody"));
            // A failed DeleteEmail writes a line naming the email to a log in the work folder, and
            // the check waits for that text to appear.
            Assert.True(TestPaths.WaitForText(Path.Combine(TestPaths.WorkFolder, "DBFileManager.log"), "DeleteEmail : nobody"));

            // A successful call clears the previous message.
            Assert.True(objFiles.FileExists(Path.Combine(strFolder, "missing.txt"), strFolder, "x") == false);
            // FileExists returning false for a missing file counts as a success, so the earlier
            // message is emptied.
            Assert.Equal("", objFiles.m_strError);
        }

        [Fact]
        public void DBKeyManagerKeepsKeyFiles()
        {
            string strFolder = TestPaths.NewFolder("keys");
            string strKey = Path.Combine(strFolder, "ann.key");
            DBKeyManager objKeys = new DBKeyManager();

            Assert.True(objKeys.WriteAllText(strKey, "private key"));
            Assert.True(objKeys.WriteAllBytes(strKey + ".bin", new byte[] { 1, 2 }));
            Assert.Equal("private key", objKeys.ReadAllText(strKey));
            Assert.Equal(new byte[] { 1, 2 }, objKeys.ReadAllBytes(strKey + ".bin"));
            Assert.True(objKeys.FileCopy(strKey, strKey + ".copy"));
            // Copying onto a file that already exists fails instead of overwriting it.
            Assert.False(objKeys.FileCopy(strKey, strKey + ".copy"));
            Assert.True(objKeys.FileMove(strKey + ".copy", strKey + ".moved"));
            Assert.True(objKeys.FileExists(strKey + ".moved"));
            Assert.False(objKeys.FileExists(strKey + ".copy"));
            Assert.True(objKeys.FileDelete(strKey + ".moved"));
            Assert.False(objKeys.FileExists(strKey + ".moved"));

            DateTime dtWritten = new DateTime(2024, 5, 6, 7, 8, 9, DateTimeKind.Utc);
            File.SetLastWriteTimeUtc(strKey, dtWritten);
            // The modified time comes back as the UTC write time that was set.
            Assert.Equal(dtWritten, objKeys.GetLastModified(strKey));
            // A missing file gives DateTime.MinValue instead of throwing.
            Assert.Equal(DateTime.MinValue, objKeys.GetLastModified(strKey + ".none"));
            Assert.Equal("", objKeys.ReadAllText(strKey + ".none"));
            // A failed read returns an empty string, and the message is left in m_strError.
            Assert.NotEqual("", objKeys.m_strError);
        }

        [Fact]
        public void LatestFileTakesTheNewestDateInTheName()
        {
            string strFolder = TestPaths.NewFolder("keys-latest");
            File.WriteAllText(Path.Combine(strFolder, "ann_DECRYPT_2023_12_31_23_59_59.txt"), "");
            File.WriteAllText(Path.Combine(strFolder, "ann_DECRYPT_2024_01_02_03_04_05.txt"), "");
            File.WriteAllText(Path.Combine(strFolder, "ann_DECRYPT_2024_01_02_03_04_04.txt"), "");
            File.WriteAllText(Path.Combine(strFolder, "bob_DECRYPT_2025_01_01_00_00_00.txt"), "");
            File.WriteAllText(Path.Combine(strFolder, "ann_DECRYPT_2026_01_01.txt"), "");
            File.WriteAllText(Path.Combine(strFolder, "frank-o_DECRYPT_2025_01_01_00_00_00.txt"), "");
            File.WriteAllText(Path.Combine(strFolder, "frank.o_DECRYPT_2024_01_01_00_00_00.txt"), "");

            DBKeyManager objKeys = new DBKeyManager();
            // The login prefix matches regardless of case, and the full timestamp decides: the
            // file ending 05 beats the one ending 04 by one second, and both beat the file from
            // the year before. The file whose stamp has no time part is not picked, even though
            // its year is later.
            Assert.Equal(Path.Combine(strFolder, "ann_DECRYPT_2024_01_02_03_04_05.txt"), objKeys.LatestFile("ANN", strFolder));
            // A login with no matching file gives an empty string.
            Assert.Equal("", objKeys.LatestFile("carl", strFolder));
            // The dot in the login is matched literally, so the hyphenated name with a later stamp
            // is not picked.
            Assert.Equal(Path.Combine(strFolder, "frank.o_DECRYPT_2024_01_01_00_00_00.txt"), objKeys.LatestFile("frank.o", strFolder));
        }

        [Fact]
        public void DBKeyManagerDeleteEmailRemovesTheUsersKeyFileRows()
        {
            TestDb.Execute("DELETE FROM keyfiles WHERE email IN ('keys.ann@example.com', 'keys.bob@example.com')");
            // Two rows for one email and one row for another, so the delete must remove both of
            // the first and leave exactly the second.
            TestDb.Execute("INSERT INTO keyfiles (email) VALUES ('keys.ann@example.com'), ('keys.ann@example.com'), ('keys.bob@example.com')");

            DBKeyManager objKeys = new DBKeyManager();
            // m_strError is passed as the assertion message so that a failure shows its reason.
            Assert.True(objKeys.DeleteEmail("keys.ann@example.com"), objKeys.m_strError);

            using (var objConnection = TestDb.Open())
            using (var objCommand = new MySql.Data.MySqlClient.MySqlCommand("SELECT email FROM keyfiles WHERE email LIKE 'keys.%'", objConnection))
                Assert.Equal("keys.bob@example.com", objCommand.ExecuteScalar());
        }
    }
}
