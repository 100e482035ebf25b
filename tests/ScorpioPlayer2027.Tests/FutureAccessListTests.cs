using Windows.Foundation;
using Windows.Storage;
using Windows.Storage.FileProperties;
using WelnoVik;
using Xunit;

namespace ScorpioPlayer2027.Tests;

// The opened folder as the view model keeps it for the next start (GlobalApp's future access list):
// unpackaged, as here, the token and the folder's path live in LocalData/future-access.json.
public class FutureAccessListTests
{
    // A picked folder: the portable list reads only its Path.
    sealed class PickedFolder(string path) : IStorageItem
    {
        public string Path => path;
        public string Name => System.IO.Path.GetFileName(path);
        public Windows.Storage.FileAttributes Attributes => Windows.Storage.FileAttributes.Directory;
        public DateTimeOffset DateCreated => DateTimeOffset.Now;
        public bool IsOfType(StorageItemTypes type) => type == StorageItemTypes.Folder;
        public IAsyncAction RenameAsync(string desiredName) => throw new NotSupportedException();
        public IAsyncAction RenameAsync(string desiredName, NameCollisionOption option) => throw new NotSupportedException();
        public IAsyncAction DeleteAsync() => throw new NotSupportedException();
        public IAsyncAction DeleteAsync(StorageDeleteOption option) => throw new NotSupportedException();
        public IAsyncOperation<BasicProperties> GetBasicPropertiesAsync() => throw new NotSupportedException();
    }

    [Fact]
    public async Task ATokenReadBackFromTheFileIgnoresCaseAsAFreshOneDoes()
    {
        File.Delete(System.IO.Path.Combine(AppPaths.LocalDataDir, "future-access.json"));
        GlobalApp.AddUpdateFutureAccessList("FolderToken", new PickedFolder("/srv/Films"));
        Assert.Equal("/srv/Films", await GlobalApp.GetFutureAccessListFolderAsync("FolderToken"));
        Assert.Equal("/srv/Films", await GlobalApp.GetFutureAccessListFolderAsync("foldertoken"));
        Assert.Null(await GlobalApp.GetFutureAccessListFolderAsync("OtherToken"));
    }
}
