/*
 * Declared in the global namespace; GetFolderContent uses only its Id.
 */
using System;

public class GetFolderByPathResponse 
{
    public bool IsFolder { get; set; }
    public string Name { get; set; }
    public Guid? Id { get; set; }
    public string TotalPath { get; set; }
}
