/*
 * Whether an integration came in through an API or through a folder.
 */
namespace JaltaBex.Core.Entities;

public enum IntegrationOrigin { Api = 0, Folder = 1 }
