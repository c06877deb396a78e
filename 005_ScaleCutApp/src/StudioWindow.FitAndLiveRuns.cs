/*
 * Handles the connector "hold" and fit choices, and the background work that keeps the result
 * views honest: live cuts of the selected object, plate pictures and thin-wall checks drawn after
 * a run, and the bar that flags results older than the job. Hold and fit edits change the job,
 * rebind the settings, record a checkpoint and schedule a refresh. Edits feed ScheduleStale, whose
 * pause runs UpdateStale and then ScheduleLive; the live timer calls LiveNow, which starts
 * RunLive. Each run takes a number from liveVersion, and ForgetRuns or RememberRun bump it so late
 * background results are dropped.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Microsoft.Win32;
using Cytaren.Core;
using Cytaren.Ops;
using WinSz = System.Windows.Size;
using Cytaren;
using Cytaren.Formats;
namespace ScaleCut.App {
	public partial class StudioWindow : Window {

		/// <summary>
		/// Records the chosen hold. Only if the current connector belongs to another hold is it
		/// replaced by the recommended one, with the edit committed, rebound, checkpointed and
		/// refreshed.
		/// </summary>
		void SetHold(int how){
			hold=how;
			if(HoldOf(job.Connector)!=how){
				CommitEdits();string why;job.Connector=Recommended(how,out why);
				RebindSettingsOnly();Checkpoint("hold");ScheduleRefresh();
			}
			UpdateConnectorGuide();
		}
		void UpdateConnectorGuide(){
			if(connectorCards==null||holdButtons==null)return;
			// An unset hold, or a specific connector from another hold, makes the hold follow the
			// connector. Auto keeps whatever hold was picked.
			int now=HoldOf(job.Connector);if(hold<0||(now!=hold&&job.Connector!=ConnectorType.Auto))hold=now;
			// holdLoading tells Checked handlers that check it, such as the fit radios', to ignore
			// these programmatic changes.
			holdLoading=true;
			for(int i=0;i<holdButtons.Length;i++)holdButtons[i].IsChecked=i==hold;
			holdLoading=false;
			string why;ConnectorType best=Recommended(hold,out why);connectorWhy.Text=why;
			// Cards are the connectors of this hold, with Auto only under hold 0. The recommended
			// one moves to the front and the rest keep connectorOrder's order, because OrderBy is
			// stable.
			var order=connectorOrder.Where(t=>HoldOf(t)==hold&&(t!=ConnectorType.Auto||hold==0)).OrderBy(t=>t==best?0:1).ToList();
			// The current connector is still shown when it falls outside the hold, for example
			// Auto under a nonzero hold.
			if(!order.Contains(job.Connector))order.Add(job.Connector);
			connectorCards.Children.Clear();foreach(var t in order)connectorCards.Children.Add(connectorCard[t]);
			foreach(var pair in connectorPill)pair.Value.Visibility=pair.Key==best?Visibility.Visible:Visibility.Collapsed;
			UpdateFitChoices();
		}

		// how-it-fits panel
		static bool Near(double a,double b){return Math.Abs(a-b)<1e-9;}
		int FitOf(){
			// A preset matches only when all three clearances equal its values within 1e-9. Glue
			// is 0.20/GlueH/0.20 and press is 0.10/PressH/0.10, so a vertical 0.15 gives 2, "my
			// own".
			if(Near(job.ClearanceVerticalMm,0.20)&&Near(job.ClearanceHorizontalMm,GlueH)&&Near(job.KeyClearanceMm,0.20))return 0;
			if(Near(job.ClearanceVerticalMm,0.10)&&Near(job.ClearanceHorizontalMm,PressH)&&Near(job.KeyClearanceMm,0.10))return 1;
			return 2;
		}
		// add one choice set under an advanced card:
		// "glue fit" / "press fit" / "my own" radios plus its hint line.
		void AddFitChoice(Panel card,int at){
			var seg=new Border{Style=St("SegmentHost"),Margin=new Thickness(0,0,0,6),HorizontalAlignment=HorizontalAlignment.Left};
			var row=new StackPanel{Orientation=Orientation.Horizontal};
			string[] labels={"Glue fit","Press fit","My own"};
			string[] tips={"Pieces go together by hand, with room for glue","Snug: connectors hold by friction","The numbers below, as typed"};
			var radios=new RadioButton[3];
			// One group name per set keeps radios on different cards from unchecking each other.
			// The automation ids read Fit{set}_{choice}.
			string group="fit"+fitChoices.Count;
			for(int i=0;i<3;i++){
				// The handler captures a per-iteration copy, since every lambda would otherwise
				// see the shared loop variable.
				int v=i;
				var choice=new RadioButton{Style=St("Segment"),Content=labels[i],GroupName=group,ToolTip=tips[i]};
				AutomationProperties.SetAutomationId(choice,"Fit"+fitChoices.Count+"_"+i);
				choice.Checked+=(s,e)=>{if(!holdLoading)SetFit(v);};
				radios[i]=choice;row.Children.Add(choice);
			}
			seg.Child=row;
			var hint=new TextBlock{Style=St("Muted"),FontSize=12,TextWrapping=TextWrapping.Wrap,Margin=new Thickness(0,0,0,8)};
			// Inserting the hint and then the segment at the same index leaves the segment above
			// its hint.
			card.Children.Insert(at,hint);card.Children.Insert(at,seg);
			fitChoices.Add(radios);fitHints.Add(hint);
		}
		// fit changes connector tolerance and thus the preview.
		void SetFit(int which){
			// "My own" changes no numbers. If the values still match a preset, the resync
			// re-checks that preset's radio.
			if(which==2||which==FitOf()){UpdateFitChoices();return;}
			CommitEdits();
			job.ClearanceVerticalMm=which==0?0.20:0.10;
			job.ClearanceHorizontalMm=which==0?GlueH:PressH;
			job.KeyClearanceMm=which==0?0.20:0.10;
			RebindSettingsOnly();Checkpoint("fit");ScheduleRefresh();UpdateFitChoices();
		}
		void UpdateFitChoices(){
			int f=FitOf();
			// The hint shows the vertical clearance with at most two decimals, so 0.20 prints as
			// "0.2".
			string hint=f==0?string.Format(IC,"Pieces go together by hand, with room for glue: {0:0.##} mm each side.",job.ClearanceVerticalMm)
				:f==1?string.Format(IC,"Snug, held by friction: {0:0.##} mm each side. Printers differ, so print the fit-test coupons first.",job.ClearanceVerticalMm)
				:"The numbers below are your own.";
			holdLoading=true;
			// Every card's set mirrors the same fit. holdLoading keeps these checks from calling
			// SetFit again.
			foreach(var set in fitChoices)for(int i=0;i<3;i++)set[i].IsChecked=i==f;
			holdLoading=false;
			foreach(var h in fitHints)h.Text=hint;
		}

		// cut-memory and job snapshot.
		// a new or cleared job makes old background results stale.
		void ForgetRuns(){
			// Cancelling both tasks and bumping liveVersion makes any run that finishes later
			// discard its result.
			if(extrasCts!=null)extrasCts.Cancel();
			if(liveCts!=null)liveCts.Cancel();
			liveVersion++;
			cutCache.Clear();
			lastKey=null;lastObjectKeys=new Dictionary<string,string>();
			liveResult=null;liveJob=null;liveObject=liveKey=liveNote=null;liveBusy=false;
			UpdateStale();
		}
		void RememberRun(Workspace w,JobSettings snap){
			// Stores the whole-job key plus one key per included object that still exists in the
			// workspace. For a duplicated object id, the first plan wins.
			lastKey=CutCache.KeyOf(w,snap);
			lastObjectKeys=snap.Objects.Where(p=>p.Include&&w.Objects.Any(o=>o.Id==p.ObjectId))
				.GroupBy(p=>p.ObjectId)
				.ToDictionary(g=>g.Key,g=>CutCache.KeyOf(w,snap,g.First()));
			// A finished run supersedes any live cut, so live state is cleared and in-flight live
			// runs are orphaned.
			liveVersion++;liveResult=null;liveJob=null;liveObject=liveKey=liveNote=null;liveBusy=false;
		}
		// naming what it skipped is how "reused" earns the word.
		// without a clear sign it reads as the build getting faster.
		string ReuseNote(int objects){
			// Whole-job reuse wins. Per-object counts appear only for more than one object: Reused
			// 2 of 5 gives " · 2 of 5 objects unchanged".
			if(cutCache.ReusedWhole)return " · nothing changed since the last run";
			if(cutCache.Reused<=0||objects<=1)return "";
			return string.Format(IC," · {0} of {1} objects unchanged",cutCache.Reused,objects);
		}

		// plate pictures are for review, not build data.
		// draw them off the main completion path.
		void StartExtras(BuildResult res,JobSettings snap){
			// Partial results get no extras. When both extras are already done, only the thin-wall
			// note is shown.
			if(res==null||res.Partial)return;
			if(res.Extras.PlatesDrawn&&res.Extras.ThinWallsChecked){ShowThinWalls(res);return;}
			var cts=extrasCts=new System.Threading.CancellationTokenSource();
			extrasTask=RunExtras(res,snap,cts.Token);
		}
		async System.Threading.Tasks.Task RunExtras(BuildResult res,JobSettings snap,System.Threading.CancellationToken ct){
			try{
				await System.Threading.Tasks.Task.Run(()=>CutPipeline.DrawPlates(res,snap,null,ct),ct);
				// The lastResult check keeps a newer run's plates from being overwritten by this
				// older one.
				if(lastResult==res)FillPlates(res);
				await System.Threading.Tasks.Task.Run(()=>CutPipeline.CheckThinWalls(res,snap,LogAsync,ct),ct);
				if(lastResult==res)ShowThinWalls(res);
			}catch(OperationCanceledException){
				// view changed; preview files belong to the old results.
			}catch(Exception ex){App.LogError(ex);LogAsync("The plate pictures could not be drawn: "+ProjectFile.PlainMessage(ex));}
		}
		/// <summary>
		/// Stops the live timer, cancels both background tasks and waits for them, swallowing their
		/// failures so the caller can proceed.
		/// </summary>
		async System.Threading.Tasks.Task StopBackground(){
			LiveTimer.Stop();
			if(extrasCts!=null)extrasCts.Cancel();
			if(liveCts!=null)liveCts.Cancel();
			try{await extrasTask;}catch(Exception){}
			try{await liveTask;}catch(Exception){}
		}
		// plates tab; filled once the plate pictures are drawn.
		void FillPlates(BuildResult res){
			PlatesPanel.Children.Clear();
			// Plates are numbered from 1 here while piece.Plate is 0-based, hence p-1. A
			// placeholder stands in until the picture file exists.
			for(int p=1;p<=res.Plates;p++){
				var block=new StackPanel();
				block.Children.Add(new TextBlock{Text="Plate "+p,FontWeight=FontWeights.SemiBold,Margin=new Thickness(2,0,0,4)});
				string pic=Path.Combine(res.PreviewDir,"plate_"+p+"_iso.png");
				if(res.Extras.PlatesDrawn&&File.Exists(pic))
					block.Children.Add(new Image{Source=LoadImage(pic),Width=300,Stretch=System.Windows.Media.Stretch.Uniform});
				else block.Children.Add(new Border{Width=300,Height=266,Background=Th.B("SurfaceAlt"),CornerRadius=new CornerRadius(6),Child=new TextBlock{Text="Drawing the picture …",Style=St("Muted"),FontSize=12,HorizontalAlignment=HorizontalAlignment.Center,VerticalAlignment=VerticalAlignment.Center}});
				foreach(var pc in res.Pieces.Where(q=>q.Plate==p-1))
					block.Children.Add(new TextBlock{Text=Names.Short(pc.Name),Style=St("Muted"),FontSize=11.5,TextTrimming=TextTrimming.CharacterEllipsis,TextWrapping=TextWrapping.NoWrap,MaxWidth=300});
				var card=new Border{Style=St("Card"),Child=block,Margin=new Thickness(0,0,10,10),Cursor=Cursors.Hand,ToolTip="Open this plate in 3D"};
				// The click selects this plate in the combo and switches to the plate view.
				int idx=p-1;card.MouseLeftButtonUp+=(s,e)=>{PlateCombo.SelectedIndex=idx;ViewPlate.IsChecked=true;};
				PlatesPanel.Children.Add(card);
			}
		}

		// warning text comes from cytaren but its parenthetical is removed for user display.
		void ShowThinWalls(BuildResult res){
			if(thinWallText==null||res==null)return;
			string note=res.Extras.ThinWallNote;
			if(note==null){thinWallText.Visibility=Visibility.Collapsed;return;}
			// Strips the six-character "note: " prefix and the parenthetical, then capitalises the
			// first letter and adds a full stop.
			note=note.StartsWith("note: ",StringComparison.Ordinal)?note.Substring(6):note;
			note=note.Replace(" (cytaren thin draws where)","");
			thinWallText.Text=char.ToUpperInvariant(note[0])+note.Substring(1)+".";
			thinWallText.Visibility=Visibility.Visible;
		}
		// any view that shows build results.
		bool ResultView{get{return ViewPieces.IsChecked==true||ViewExploded.IsChecked==true||ViewPlate.IsChecked==true||ViewGallery.IsChecked==true||ViewAssembly.IsChecked==true;}}
		// pieces or exploded, showing each object's own cuts.
		bool PiecesView{get{return ViewPieces.IsChecked==true||ViewExploded.IsChecked==true;}}
		// the stale check waits until edits pause.
		void ScheduleStale(){
			// Each call restarts a 250 ms timer, so the stale check and live scheduling run once,
			// after edits pause.
			if(staleTimer==null){staleTimer=new System.Windows.Threading.DispatcherTimer{Interval=System.TimeSpan.FromMilliseconds(250)};
				staleTimer.Tick+=(s,e)=>{staleTimer.Stop();UpdateStale();ScheduleLive();};}
			staleTimer.Stop();staleTimer.Start();
		}
		// find the pieces belonging to this row: the last run if its key still matches,
		// then the live run for this object, then the run currently showing on screen.
		BuildResult ResultFor(ObjectRow row,out JobSettings js,out bool asNow){
			// The key is computed from the current job. If computing it throws, the shown run is
			// returned with asNow false. A live result is returned even with an old key, flagged
			// not current.
			js=lastJob;asNow=false;
			if(row==null||ws==null)return lastResult;
			string key;try{key=CutCache.KeyOf(ws,job,row.Plan);}catch(Exception){return lastResult;}
			string old;
			if(lastResult!=null&&lastObjectKeys.TryGetValue(row.Plan.ObjectId,out old)&&old==key){asNow=true;return lastResult;}
			if(liveResult!=null&&liveObject==row.Plan.ObjectId){js=liveJob;asNow=liveKey==key;return liveResult;}
			return lastResult;
		}
		void UpdateStale(){
			if(StaleBar==null)return;
			bool on=false;string text=null,act=null;
			// The bar appears only with a workspace, no build running and a result view shown.
			// Pieces views compare per object; other views compare the whole-job key.
			if(ws!=null&&!busy&&ResultView){
				if(PiecesView&&current!=null){
					JobSettings rjs;bool asNow;
					var res=ResultFor(current,out rjs,out asNow);
					if(!asNow){
						on=true;
						// Message priority: cutting now, then a live error, then an excluded
						// object, then no pieces yet, then outdated pieces.
						if(liveBusy)text="Cutting "+current.Name+" with its cuts as they are now …";
						else if(liveNote!=null){text="These cuts can't be shown yet. "+liveNote;act="Try again";}
						else if(!current.Include)text=current.Name+" is not included in the job.";
						else if(res==null||!res.Pieces.Any(p=>p.Src!=null&&p.Src.Id==current.Plan.ObjectId)){text="The pieces of "+current.Name+" have not been cut yet.";act="Cut them";}
						else{text="These are the pieces of an earlier run. The cuts have changed since.";act="Cut again";}
					}
				}else if(!PiecesView&&lastResult!=null){
					bool same;
					// A key that cannot be computed counts as changed.
					try{same=lastKey!=null&&lastKey==CutCache.KeyOf(ws,job);}catch(Exception){same=false;}
					if(!same){on=true;text="From the last Preview. The job has changed since.";act="Preview again";}
				}
			}
			StaleBar.Visibility=on?Visibility.Visible:Visibility.Collapsed;
			if(!on)return;
			StaleText.Text=text;StaleButton.Content=act??"";StaleButton.Visibility=act==null?Visibility.Collapsed:Visibility.Visible;
		}
		async void StaleButton_Click(object sender,RoutedEventArgs e){
			if(busy)return;
			// In pieces views this re-cuts just the selected object, bypassing the 20-second
			// limit. Otherwise it runs a full preview.
			if(PiecesView)await LiveNow(true);else Preview_Click(this,null);
		}

		// cut the selected part live while the user works.
		// full preview builds stay on request because they prepare files and print folders.
		System.Windows.Threading.DispatcherTimer LiveTimer{get{
			// The tick stops the timer first, so each Start gives one attempt 450 ms later.
			if(liveTimer==null){liveTimer=new System.Windows.Threading.DispatcherTimer{Interval=System.TimeSpan.FromMilliseconds(450)};
				liveTimer.Tick+=async (s,e)=>{liveTimer.Stop();await LiveNow(false);};}
			return liveTimer;}}
		void ScheduleLive(){
			LiveTimer.Stop();
			if(ws!=null&&!busy&&PiecesView&&current!=null)LiveTimer.Start();
		}
		// asked=true from the stale bar button; false from the timer.
		async System.Threading.Tasks.Task LiveNow(bool asked){
			var row=current;if(ws==null||row==null||busy||!PiecesView||!row.Include){UpdateStale();return;}
			JobSettings ignore;bool asNow;
			ResultFor(row,out ignore,out asNow);if(asNow){UpdateStale();return;}
			// Only one live run at a time: a running one is cancelled and the attempt retried on
			// the timer. The attempt also waits for the extras to finish.
			if(!liveTask.IsCompleted){liveCts.Cancel();LiveTimer.Start();return;}
			if(!extrasTask.IsCompleted){LiveTimer.Start();return;}
			// Timer-driven cuts skip objects whose last cut took over 20 seconds. Only the button
			// runs those.
			if(!asked&&cutCache.SecondsFor(row.Plan.ObjectId)>20.0){UpdateStale();return;}
			// A job check failure becomes the stale bar's message with "Try again". The clone
			// keeps later edits out of the background run.
			JobSettings snap;try{CutPipeline.CheckJob(ws,job);}catch(InvalidOperationException ex){liveNote=ex.Message;UpdateStale();return;}
			snap=job.Clone();
			var w=ws;string id=row.Plan.ObjectId;
			var op=snap.Objects.FirstOrDefault(o=>o.ObjectId==id);if(op==null)return;
			string key=CutCache.KeyOf(w,snap,op);
			string liveDir=Path.Combine(PreviewDir,"live");
			// The run gets a new version number, so an earlier run's completion no longer counts.
			var cts=liveCts=new System.Threading.CancellationTokenSource();int ver=++liveVersion;
			liveBusy=true;liveNote=null;UpdateStale();
			liveTask=RunLive(w,snap,id,key,liveDir,cts.Token,ver);
			await liveTask;
		}
		async System.Threading.Tasks.Task RunLive(Workspace w,JobSettings snap,string id,string key,string dir,System.Threading.CancellationToken ct,int ver){
			try{
				var how=new RunOptions{Cache=cutCache,OnlyObject=id};
				var r=await System.Threading.Tasks.Task.Run(()=>Engine(()=>CutPipeline.Run(w,snap,dir,false,null,null,ct,how)),ct);
				// The result is dropped if a newer run or reset bumped the version, or the
				// workspace was replaced.
				if(ver!=liveVersion||ws!=w)return;
				liveResult=r;liveJob=snap;liveObject=id;liveKey=key;liveNote=null;liveBusy=false;
				// The scene is redrawn only if the same object is still selected in a pieces view.
				if(current!=null&&current.Plan.ObjectId==id&&PiecesView&&!busy)UpdateScene(false);
			}catch(OperationCanceledException){return;}
			catch(Exception ex){if(ver==liveVersion)liveNote=ProjectFile.PlainMessage(ex);}
			finally{if(ver==liveVersion){liveBusy=false;UpdateStale();}}
		}
}
}
