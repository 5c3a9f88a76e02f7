// The start: loads the plug-in, shows the game's quit question as the game would, moves once, and quits.
using Naninovel;
using Naninovel.UI;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

var host = Host.Start();
var dialog = Host.Page<ConfirmationPanel>("LL_ConfirmationUI");
Host.Picture(dialog, "Content", "erxuan beijing");
Host.Text(dialog, "Content/DialoguePanel/MessageText", "");
foreach (var name in new[] { "ConfirmButton", "CancelButton", "CloseButton" }) Host.Add<Button>(dialog, "Content/DialoguePanel/ButtonsPanel/" + name);
Host.Text(dialog, "Content/DialoguePanel/ButtonsPanel/CloseButton/Text", "OK");
host.Register(dialog);
Player.RunFrame();
dialog.SetMessage("Quit the game?");
dialog.SetVisibility(true);
Player.RunFrame();
EventSystem.current.Move(MoveDirection.Left);
Player.RunFrame();
host.Stop();
