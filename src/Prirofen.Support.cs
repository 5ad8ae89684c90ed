using System;
using System.Reflection;
using System.Threading;
using System.Windows;
using System.Windows.Markup;
namespace Prirofen.Support{public static class Program{[STAThread]public static void Main(){using(var mx=new Mutex(false,"Local\\PrirofenSupportV1")){if(!mx.WaitOne(0)){MessageBox.Show("O SelveNia já está aberto.");return;}try{var app=new Application();using(var s=Assembly.GetExecutingAssembly().GetManifestResourceStream("Prirofen.Theme.xaml"))app.Resources.MergedDictionaries.Add((ResourceDictionary)XamlReader.Load(s));app.DispatcherUnhandledException+=(o,e)=>{MessageBox.Show("A operação não pôde ser concluída. Encerre o atendimento e tente novamente.","SelveNia");e.Handled=true;};app.Run(new Main().Window);}catch(Exception){MessageBox.Show("Não foi possível iniciar o SelveNia. Confira .NET Framework 4.8 e os arquivos da instalação.");}finally{mx.ReleaseMutex();}}}}}
