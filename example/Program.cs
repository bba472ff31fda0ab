using BoneLib;
using Example;
using Il2CppSLZ.Bonelab;
using Il2CppSLZ.Marrow.Pool;
using UnityEngine;
using UnityEngine.UI;

// One run of Reacty in the stand-in host: open the radial menu, open the gallery and throw a reaction.
var mod = Host.LoadMod();
Host.InstallPallet();
Host.GiveRig();
var ui = UIRig.Create();
Hooking.OnUIRigCreated?.Invoke();
Host.Frames(mod, .5f);

ui.popUpMenu.Activate();
var item = ui.popUpMenu.radialPageView.m_HomePage.items.Find(entry => entry.name == "Reaction gifs");
var icon = Resources.FindObjectsOfTypeAll<RawImage>().FirstOrDefault(image => image.name == "Reacty radial icon");
Console.WriteLine($"Radial menu: \"{item.name}\" at {item.direction}, icon {icon?.texture?.name ?? "none"}");
ui.popUpMenu.Choose(item.direction);
Host.Frames(mod, .5f);
Console.WriteLine($"Gallery: {Host.Label(Host.Heading)} | {Host.Label(Host.Status)}");

Host.Pull(mod, Host.FirstTile);
// Last gives the newest Poolee, because live objects are listed in creation order.
var prop = Resources.FindObjectsOfTypeAll<Poolee>().Last();
Console.WriteLine($"Thrown {prop.gameObject.name} from {prop.transform.position} at {prop.GetComponent<Rigidbody>().velocity} m/s");
Host.Frames(mod, 8);
Console.WriteLine($"After 8 s the reaction has {(prop.IsInPool ? "faded" : "not faded")}");
mod.OnDeinitializeMelon();
