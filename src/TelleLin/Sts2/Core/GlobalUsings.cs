// The game's code names GameData, Damage and DamageHelper without their namespaces.
global using TelleLin.Sts2.Core.Models;
global using TelleLin.Sts2.Core.Entities.Damage;
