/*
 * Shows frames from a Session in a window and, when control is permitted, sharing is not paused
 * and the checkbox is on, turns mouse and keyboard events on the image into small byte packets
 * sent through the session. Permissions stores the pause flag, the permission and the generation
 * number that ShowFrame checks, and the constructor calls it once at the end. Every packet goes
 * through Input. Release runs when control is unchecked, the image loses keyboard focus or the
 * window deactivates.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
namespace Prirofen.Support;
public sealed class Viewer{
public readonly Window Window; readonly Session session;readonly Image image;readonly TextBlock state;readonly CheckBox control;
/// <summary>
/// held keeps virtual-key codes sent as down and not yet as up; epoch is the generation incoming
/// frames must carry; lastMove throttles pointer packets.
/// </summary>
bool permitted,paused;int epoch;readonly HashSet<int> held=new();DateTime lastMove;
public Viewer(Session session,bool initialControl,Action end){this.session=session;
Window=new Window{Title="SelveNia • Tela do cliente",Width=1150,Height=800,MinWidth=700,MinHeight=480,WindowStartupLocation=WindowStartupLocation.CenterScreen};
var g=new Grid();g.RowDefinitions.Add(new RowDefinition{Height=GridLength.Auto});g.RowDefinitions.Add(new RowDefinition());
var bar=new DockPanel{Background=Brushes.White,Margin=new Thickness(10)};var close=new Button{Content="Encerrar",Style=(Style)Application.Current.FindResource("Danger")};
close.Click+=(_,__)=>end();DockPanel.SetDock(close,Dock.Right);bar.Children.Add(close);
control=new CheckBox{Content="Usar mouse e teclado",VerticalAlignment=VerticalAlignment.Center,Margin=new Thickness(14,0,20,0)};
control.Unchecked+=async(_,__)=>await Release();bar.Children.Add(control);
state=new TextBlock{Text="Recebendo a tela…",VerticalAlignment=VerticalAlignment.Center};bar.Children.Add(state);g.Children.Add(bar);
var canvas=new Border{Background=new SolidColorBrush(Color.FromRgb(25,24,37)),Padding=new Thickness(8)};Grid.SetRow(canvas,1);
image=new Image{Stretch=Stretch.Uniform,Focusable=true,ToolTip="Ative o controle e clique na imagem para usar o teclado. Esc libera as teclas."};
canvas.Child=image;g.Children.Add(canvas);Window.Content=g;
// A move is dropped if under 35 ms have passed since the last one sent, so at most about 28 go out
// per second.
image.MouseMove+=async(_,e)=>{if(!CanInput||(DateTime.UtcNow-lastMove)<TimeSpan.FromMilliseconds(35))return;lastMove=DateTime.UtcNow;await Move(e.GetPosition(image));};
// The button packet is sent only after Move succeeds, so a click on the margin around the picture
// sends nothing.
image.MouseDown+=async(_,e)=>{if(!CanInput)return;image.Focus();if(!await Move(e.GetPosition(image)))return;
// Capture keeps MouseUp arriving here even if the pointer leaves the image while the button is
// down.
var b=ButtonNumber(e.ChangedButton);if(b>=0){Mouse.Capture(image);await Input([2,(byte)b,0]);}e.Handled=true;};
image.MouseUp+=async(_,e)=>{if(!CanInput)return;await Move(e.GetPosition(image));var b=ButtonNumber(e.ChangedButton);
// Capture is dropped only once all three buttons are up.
if(b>=0)await Input([2,(byte)b,1]);if(e.LeftButton==MouseButtonState.Released&&e.RightButton==MouseButtonState.Released&&e.MiddleButton==MouseButtonState.Released)Mouse.Capture(null);e.Handled=true;};
// The delta is clamped to ±1200 and written as a 16-bit value in machine byte order after type
// byte 3.
image.MouseWheel+=async(_,e)=>{if(!CanInput)return;short d=(short)Math.Max(-1200,Math.Min(1200,e.Delta));var p=new byte[3];p[0]=3;Buffer.BlockCopy(BitConverter.GetBytes(d),0,p,1,2);await Input(p);e.Handled=true;};
// Escape is never forwarded; unchecking the box fires its Unchecked handler, which calls Release.
image.PreviewKeyDown+=async(_,e)=>{if(!CanInput)return;var k=e.Key==Key.System?e.SystemKey:e.Key;if(k==Key.Escape){control.IsChecked=false;e.Handled=true;return;}
// Codes outside 0x08–0xFE are swallowed without sending anything.
int vk=KeyInterop.VirtualKeyFromKey(k);e.Handled=true;if(vk>=0x08&&vk<=0xFE){held.Add(vk);await KeyInput(vk,false);}};
// An up is sent only for a key recorded in held, so after Release no lone up goes out.
image.PreviewKeyUp+=async(_,e)=>{if(!CanInput)return;var k=e.Key==Key.System?e.SystemKey:e.Key;int vk=KeyInterop.VirtualKeyFromKey(k);if(held.Remove(vk))await KeyInput(vk,true);e.Handled=true;};
image.LostKeyboardFocus+=async(_,__)=>await Release();Window.Deactivated+=async(_,__)=>await Release();
Window.Closed+=(_,__)=>end();Permissions(false,initialControl,0);}
bool CanInput=>permitted&&!paused&&control.IsChecked==true;
static int ButtonNumber(MouseButton b)=>b==MouseButton.Left?0:b==MouseButton.Right?1:b==MouseButton.Middle?2:-1;
/// <summary>
/// Unchecking here also triggers Release through the checkbox handler; clearing Source makes Move
/// fail until a new frame arrives.
/// </summary>
public void Permissions(bool isPaused,bool canControl,int generation){paused=isPaused;permitted=canControl;epoch=generation;control.IsEnabled=permitted&&!paused;
if(!permitted||paused){control.IsChecked=false;image.Source=null;}
state.Text=paused?"Compartilhamento pausado pelo cliente.":permitted?"Controle autorizado. Ative a opção para interagir.":"Somente visualização autorizada.";}
/// <summary>
/// Bytes 9–12 hold the generation, 13–16 the image length, and the image runs from byte 17 to the
/// end, so a 1000-byte image needs a 1017-byte packet.
/// </summary>
public void ShowFrame(byte[] p){if(paused||BitConverter.ToInt32(p,9)!=epoch)return;int count=BitConverter.ToInt32(p,13);if(count<4||count!=p.Length-17)throw new InvalidDataException();
// OnLoad reads the whole image while the stream is still open.
using(var ms=new MemoryStream(p,17,count,false)){var decoder=BitmapDecoder.Create(ms,BitmapCreateOptions.DelayCreation,BitmapCacheOption.OnLoad);var frame=decoder.Frames[0];
if(frame.PixelWidth>1280||frame.PixelHeight>2160||frame.PixelWidth<1||frame.PixelHeight<1)throw new InvalidDataException();frame.Freeze();image.Source=frame;}
state.Text=permitted?"Cliente conectado · controle autorizado":"Cliente conectado · somente visualização";}
/// <summary>
/// Any send failure stops the session and is not rethrown.
/// </summary>
async Task Input(byte[] p){try{await session.SendInput(p);}catch{session.Stop();}}
/// <summary>
/// Key packet: type 4, a 16-bit code, then 1 for up or 0 for down.
/// </summary>
async Task KeyInput(int vk,bool up){byte[] p=new byte[4];p[0]=4;Buffer.BlockCopy(BitConverter.GetBytes((ushort)vk),0,p,1,2);p[3]=(byte)(up?1:0);await Input(p);}
async Task Release(){held.Clear();Mouse.Capture(null);await Input(new byte[]{5});}
/// <summary>
/// Maps the point to 0–1 within the letterboxed picture; for a 1000×600 image showing 1280×720,
/// scale is 0.78125, h is 562.5, and (500,300) gives x=y=0.5, sent as 32767.
/// </summary>
async Task<bool> Move(Point p){if(image.Source==null)return false;var source=(BitmapSource)image.Source;
double scale=Math.Min(image.ActualWidth/source.PixelWidth,image.ActualHeight/source.PixelHeight);
double w=source.PixelWidth*scale,h=source.PixelHeight*scale;if(w<=0||h<=0)return false;
double x=(p.X-(image.ActualWidth-w)/2)/w,y=(p.Y-(image.ActualHeight-h)/2)/h;
if(x<0||x>1||y<0||y>1)return false;var q=new byte[5];q[0]=1;Buffer.BlockCopy(BitConverter.GetBytes((ushort)(x*65535)),0,q,1,2);
Buffer.BlockCopy(BitConverter.GetBytes((ushort)(y*65535)),0,q,3,2);await Input(q);return true;}}
