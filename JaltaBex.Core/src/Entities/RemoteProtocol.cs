/*
 * Protocol for a remote server, one of FTP, FTPS or SFTP.
 */
namespace JaltaBex.Core.Entities;

public enum RemoteProtocol { Ftp = 0, Ftps = 1, Sftp = 2 }
