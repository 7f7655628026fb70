using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using SyviRen;
using Xunit;

// The update job and the commands it rests on, against the stand-in board
public class FirmwareUpdateTests
{
    /// <summary>
    /// xUnit builds a new instance per test, so each test gets a fresh board and replaces the
    /// static device list.
    /// </summary>
    StandInBoard board = new StandInBoard();
    FirmWareUpdater updater;
    int progress = 0;

    public FirmwareUpdateTests()
    {
        UsbHid.Devices = board;
        BackgroundWorker worker = new BackgroundWorker();
        updater = new FirmWareUpdater(worker, "");
        worker.ProgressChanged += (sender, e) => progress = e.ProgressPercentage;
    }

    // Connects to the first device found, as the window does
    static T Connect<T>(T device) where T : UsbHid
    {
        List<DeviceInfo> devices = new List<DeviceInfo>();
        device.Find(devices);
        if (devices.Count > 0)
        {
            device.Connect(devices[0].Path);
        }
        return device;
    }

    static string Hex(IEnumerable<byte> bytes)
    {
        return BitConverter.ToString(bytes.ToArray()).Replace("-", "");
    }

    // Writes an updater XML and a .sfw of three sectors, the second one's hash spoilt when asked
    void SelectFirmware(bool wrongHash)
    {
        string dir = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
        Directory.CreateDirectory(dir);
        Random random = new Random();
        List<string> lines = new List<string>();
        for (int sector = 0; sector < 3; sector++)
        {
            byte[] data = new byte[96];
            random.NextBytes(data);
            byte[] hash = SHA256.Create().ComputeHash(data);
            if (wrongHash && sector == 1)
            {
                hash[0] ^= 1;
            }
            lines.Add(":" + Hex(data.Take(48)));
            lines.Add(":" + Hex(data.Skip(48)));
            lines.Add("." + Hex(hash));
        }
        File.WriteAllLines(Path.Combine(dir, "fw.sfw"), lines);
        File.WriteAllText(Path.Combine(dir, "updater.xml"), "<Config><Bootloader><Firmware>fw.sfw</Firmware>" +
            "<AesKey>key</AesKey><Serialnumber>SN1</Serialnumber><UserGroup>G1</UserGroup></Bootloader></Config>");
        Assert.True(updater.SetFirmwareFile(Path.Combine(dir, "updater.xml")));
    }

    // What the window's Start Update does
    FirmWareUpdater.Messages StartUpdate(bool setKeys)
    {
        updater.DeviceToUpdate = Connect(new UsbHid());
        updater.Bootloader = new BootloaderHid();
        return updater.Start(setKeys);
    }

    [Fact]
    public void UpdateInvalidatesTheFirmwareThenProgramsTheBoard()
    {
        SelectFirmware(false);

        // The first run finds the application, invalidates it and resets. The board then comes
        // back as its bootloader, and the second run programs it.
        Assert.Equal(FirmWareUpdater.Messages.FirmwareInvalidated, StartUpdate(true));
        Assert.True(board.Bootloader);
        Assert.Equal(FirmWareUpdater.Messages.Success, StartUpdate(true));
        Assert.Equal(100, progress);
        Assert.True(board.KeysSet);
        Assert.False(board.Bootloader);
        Assert.Equal(BootloaderCommand.FirmwareStatus.Valid, board.Firmware);
    }

    [Fact]
    public void ASectorWithAWrongHashFailsAndTheBoardStaysInTheBootloader()
    {
        SelectFirmware(true);
        // Starting in the bootloader skips the invalidating run.
        board.Bootloader = true;

        Assert.Equal(FirmWareUpdater.Messages.Failed, StartUpdate(false));
        Assert.True(board.Bootloader);
        // The flash was cleared, and validation was refused after the bad sector, so no firmware
        // is left.
        Assert.Equal(BootloaderCommand.FirmwareStatus.NoFirmware, board.Firmware);
    }

    [Fact]
    public void StartNeedsADeviceABootloaderAndAFile()
    {
        // The checks come in this order, and each passes once its value is set, even with an
        // unconnected device.
        Assert.Equal(FirmWareUpdater.Messages.NoDeviceSet, updater.Start(false));
        updater.DeviceToUpdate = new UsbHid();
        Assert.Equal(FirmWareUpdater.Messages.NoBootloaderSet, updater.Start(false));
        updater.Bootloader = new BootloaderHid();
        Assert.Equal(FirmWareUpdater.Messages.NoFileSet, updater.Start(false));
    }

    [Fact]
    public void StdCommandSendsTheNewOrTheOldCodes()
    {
        StdCommand command = Connect(new UsbHid()).Command;
        List<int> received = new List<int>();
        foreach (bool old in new[] { false, true })
        {
            command.UseOldCommands = old;
            command.CmdEnumerate();
            received.Add(board.LastReport[1]);
            command.CmdInvalidateFirmware();
            received.Add(board.LastReport[1]);
            command.CmdReset();
            received.Add(board.LastReport[1]);
        }
        // Enumerate, invalidate and reset go out as 0xfe, 0xff, 0xfc, or as 0x0e, 0x0b, 0x13 with
        // the old codes.
        Assert.Equal(new[] { 0xfe, 0xff, 0xfc, 0x0e, 0x0b, 0x13 }, received);
        Assert.Equal(0, board.LastReport[0]);
    }

    [Fact]
    public void BootloaderCommandLaysOutTheKeysAndReadsTheAnswers()
    {
        board.Bootloader = true;
        BootloaderCommand command = Connect(new BootloaderHid()).Command;
        string aesKey = "0123456789abcdef0123456789ABCDEF";

        Assert.Equal(BootloaderCommand.Messages.Success, command.CmdSetKeys(aesKey, "SERIAL", "GROUP"));
        // The 32-character key is followed by the serial padded with NULs to 10 bytes and the
        // group padded to 6: 48 bytes.
        Assert.Equal(aesKey + "SERIAL\0\0\0\0GROUP\0", Encoding.ASCII.GetString(board.LastReport, 2, 48));
        Assert.Equal(BootloaderCommand.Messages.KeyAlreadySet, command.CmdSetKeys(aesKey, "SERIAL", "GROUP"));

        Assert.Equal(BootloaderCommand.FirmwareStatus.Valid, command.CmdCheckFirmware());
        command.CmdInvalidateFirmware();
        Assert.Equal(BootloaderCommand.FirmwareStatus.Invalide, command.CmdCheckFirmware());
        // A code with no message of its own comes back as its number.
        Assert.Equal("13", BootloaderCommand.ErrMsgToString((BootloaderCommand.Messages)13));
    }
}
