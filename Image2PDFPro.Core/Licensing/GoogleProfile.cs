/*
 * Holds a signed-in user's email and name; IdToken is left out of JSON and ToString.
 */
namespace Image2PDFPro.Core.Licensing;
using System.Text.Json.Serialization;
public sealed record GoogleProfile(string Email,string Name){public bool IsPasswordAccount{get;init;}[JsonIgnore] public string IdToken{get;init;}=string.Empty;public override string ToString()=>$"GoogleProfile {{ Email = {Email}, Name = {Name} }}";}
