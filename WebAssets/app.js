// ZaldaRex web UI: views over the local /api and /proxy routes
const $=s=>document.querySelector(s),V=$('#video');
const E=(t,x,c)=>{const e=document.createElement(t);if(x!=null)e.textContent=x;if(c)e.className=c;return e};
const B=(x,f)=>{const b=E('button',x);b.onclick=f;return b};
const A=u=>{const a=E('a',u);a.href=u;a.target='_blank';return a};
const get=(p,q)=>fetch('/api/'+p+(q?'?'+new URLSearchParams(q):'')).then(r=>r.json());
const post=(p,b)=>fetch('/api/'+p,{method:'POST',headers:{'Content-Type':'application/json'},body:JSON.stringify(b||{})}).then(r=>r.json());
const say=t=>$('#msg').textContent=t||'';
const S={st:null,rev:-1,live:[],sel:-1,cur:null,eps:[],epi:-1,sport:[],native:false,cats:{}};
const hm=s=>{const d=new Date(s*1e3);return(d.toDateString()==new Date().toDateString()?'':d.toDateString().slice(0,3)+' ')+d.toTimeString().slice(0,5)};
// the licence gate: no state read yet, an expired licence or a disabled account opens no view
const G=()=>!S.st||S.st.isTrialExpired||S.st.isAccountDisabled;
const pin=async x=>!x?.isLocked||(await post('pin',{mode:'verify',pin:prompt('Parental PIN')||''})).ok||(say('Wrong PIN'),false);
const stop=v=>{v.removeAttribute('src');v.load()};

function show(v){if(G()||document.getElementById(v)?.tagName!='SECTION')return;document.querySelectorAll('section').forEach(s=>s.hidden=s.id!=v);if(v!='mv')document.querySelectorAll('#mvs video').forEach(stop);
({home:loadHome,live:loadLive,guide:loadGuide,cu:loadCu,movies:loadMovies,series:loadSeries,mv:loadMv,dl:loadDl,acct:renderAcct,set:renderSet})[v]?.();return 1}
document.querySelectorAll('nav button').forEach(b=>b.onclick=()=>show(b.dataset.v));onhashchange=()=>show(location.hash.slice(1));
function gate(){const st=S.st,g=$('#gate');$('nav').hidden=true;pclose();if(S.native){S.native=false;post('native-player',{op:'stop'})}document.querySelectorAll('section').forEach(s=>s.hidden=true);g.hidden=false;
g.replaceChildren(...st.isAccountDisabled?[E('p','This account is disabled. Contact support:'),A(st.disabledSupportUrl),' ',B('Recheck',()=>post('admin/recheck').then(poll))]:[E('p','Your trial or licence has ended. Activate ZaldaRex to go on:'),A(st.activateUrl)])}

// a category select: All, the given lists (Favourites, Recent) with their counts, then the provider's categories;
// the chosen category gets Hide / Lock / Pin, and a locked one asks for the PIN first. k is its control type.
function fillCats(sel,cats,k,f,top=[]){top.forEach(([id,t],i)=>{const o=sel.options[i+1];if(o?.value==id)o.text=t});if(S.cats[k])return;S.cats[k]=cats.length>0;const v=sel.value;
sel.replaceChildren(new Option('All','ALL'),...top.map(([id,t])=>new Option(t,id)),...cats.map(c=>new Option(c.name,c.categoryId)));sel.value=v;if(sel.selectedIndex<0)sel.value='ALL';
const cc=()=>{const c=cats.find(x=>x.categoryId==sel.value);sel.nextElementSibling.replaceChildren(...c?ctl(k,c.categoryId,c,()=>{S.cats[k]=0;if(c.isHidden)sel.value='ALL';f()}):[]);return c};cc();
sel.onchange=async()=>{if(!await pin(cc()))sel.value='ALL',cc();f()}}
function list(ul,items,lab,cls,click){ul.replaceChildren(...items.map((it,i)=>{const li=E('li',lab(it),cls);li.onclick=()=>click(it,i);return li}))}
function row(d,t,a,lab,cls,f,x){if(!a?.length)return;const ul=E('ul',null,'grid');d.append(E('h3',t),ul);list(ul,a,lab,cls,f);if(x)a.forEach((it,i)=>ul.children[i].append(...x(it)))}
// Favourite / Hide / Lock / Pin of one channel, movie or series, and Hide / Lock / Pin of a category; the server toggles, the button follows
function ctl(type,id,it,done){return[['fav','Favourite','isFavorite'],['hide','Hide','isHidden'],['lock','Lock','isLocked'],['pin','Pin','isPinned']].filter(([op])=>op!='fav'||!type.endsWith('_CATEGORY')).map(([op,t,k])=>{const b=B((it[k]?'✓ ':'')+t,async()=>{await post('control',{op,targetType:type,targetId:id,title:it.name,posterUrl:it.posterUrl||it.logoUrl||''});it[k]=!it[k];b.textContent=(it[k]?'✓ ':'')+t;done?.()});return b})}

async function loadHome(){const[r,t,p]=await Promise.all([get('home'),get('imdb-top10'),get('media-platforms')]),d=$('#home'),mn=m=>m.name;d.replaceChildren();
const rm=(type,id)=>B('Remove',e=>{e.stopPropagation();post('control',{op:'remove_cw',targetType:type,targetId:id}).then(loadHome)});
row(d,'Continue watching',r.continueMovies,mn,'',openMovie,m=>[rm('MOVIE',m.streamId)]);
row(d,'Continue series',r.episodeWatches,w=>`${w.seriesName} S${w.seasonNumber}E${w.episodeNumber}`,'',openSeries,w=>[rm('SERIES',w.seriesId)]);
row(d,'Channels',r.favChannels,mn,'',playCh);row(d,'Favourite movies',r.favMovies,mn,'',openMovie);row(d,'Favourite series',r.favSeries,mn,'',openSeries);
row(d,'Top rated',r.heroItems,mn,'',openMovie);row(d,'Top series',r.featuredSeries,mn,'',openSeries);row(d,'Newest',r.recentMovies,mn,'',openMovie);
row(d,'IMDb top 10 movies',t.movies,mn,'',openMovie);row(d,'IMDb top 10 series',t.series,mn,'',openSeries);
row(d,'Platforms',p.platforms,x=>`${x.name} (${x.totalCount})`,'',openPlatform)}
async function openPlatform(p){const r=await get('media-platform-detail',{platformId:p.platformId}),d=detail(p.name,'',''),mn=m=>m.name;
row(d,'Movies',r.movies,mn,'',openMovie);row(d,'Series',r.series,mn,'',openSeries);row(d,'Channels',r.liveChannels,mn,'',playCh)}

async function loadLive(){const r=await get('live',{catId:$('#livecat').value||'ALL',q:$('#liveq').value});fillCats($('#livecat'),r.categories,'LIVE_CATEGORY',loadLive,[['FAVORITES',`Favourites (${r.favCount})`],['RECENT',`Recent (${r.recentCount})`]]);S.live=r.channels;
list($('#live-list'),S.live,c=>(c.num?c.num+'  ':'')+c.name+(c.nowProgram?' — '+c.nowProgram.title:''),'channel',(c,i)=>selectLive(i))}
async function selectLive(i){const c=S.live[i];if(!c||!await pin(c))return;S.sel=i;document.querySelectorAll('#live-list .channel').forEach((e,j)=>e.classList.toggle('on',j==i));play(liveItem(c));loadEpg(c)}
async function playCh(c){if(await pin(c))play(liveItem(c))}
function liveItem(c){const n=c.nowProgram,x=c.nextProgram;return{streamId:c.streamId,url:c.streamUrl,hls:c.fallbackHlsUrl,title:c.name,isLive:true,logoUrl:c.logoUrl,nowTitle:n?.title||'',nowTime:n?hm(n.startAt)+'–'+hm(n.stopAt):'',nextTitle:x?.title||'',nextTime:x?hm(x.startAt):'',ch:c}}
// a channel's programmes; a past one plays from the archive
async function loadEpg(c,ul=$('#epg')){const r=await get('channel-epg',{streamId:c.streamId,epgId:c.epgChannelId||'',name:c.name,catName:c.categoryName||'',catchupDays:c.catchupDays||0}),now=Date.now()/1e3;
list(ul,r.programs||[],p=>(c.hasCatchup&&p.startAt<now?'↺ ':'')+hm(p.startAt)+' '+p.title,'',p=>p.startAt<now&&catchup(c,p));
const li=ul.children[(r.programs||[]).findIndex(p=>p.stopAt>now)];if(li){li.classList.add('on');ul.scrollTop=li.offsetTop-ul.offsetTop}}
async function catchup(c,p){const r=await get('catchup-url',{streamId:c.streamId,startSec:p.startAt,endSec:p.stopAt});r.error?say(r.error):play({url:r.url,hls:r.fallbackUrl,title:c.name,subtitle:p.title})}
$('#liveq').oninput=()=>loadLive();
async function loadCu(){const r=await get('catchup');list($('#cu-list'),r.channels,c=>`${c.name} (${c.catchupDays}d)`,'',async c=>{if(await pin(c))loadEpg(c,$('#cu-epg'))})}
async function loadGuide(){const r=await get('epg-grid');$('#grid').replaceChildren(...r.channels.map(c=>{const li=E('li',c.name+' ');li.onclick=()=>playCh(c);
li.append(...(r.programsByUid[c.uid]||[]).map(p=>B(hm(p.startAt)+' '+p.title,async e=>{e.stopPropagation();p.startAt<r.nowSec?await pin(c)&&catchup(c,p):playCh(c)})));return li}))}

async function loadMovies(){const r=await get('movies',{catId:$('#movcat').value||'ALL',q:$('#movq').value});fillCats($('#movcat'),r.categories,'VOD_CATEGORY',loadMovies);list($('#movlist'),r.movies,m=>m.name,'',openMovie)}
async function loadSeries(){const r=await get('series',{catId:$('#sercat').value||'ALL',q:$('#serq').value});fillCats($('#sercat'),r.categories,'SERIES_CATEGORY',loadSeries);list($('#serlist'),r.series,s=>s.name,'',openSeries)}
$('#movq').oninput=()=>loadMovies();$('#serq').oninput=()=>loadSeries();

function detail(t,sub,plot){const d=$('#detail');d.replaceChildren(E('h2',t),E('p',sub),E('p',plot));show('detail');return d}
async function openMovie(m){const r=await get('movie-detail',{streamId:m.streamId});if(r.error)return say(r.error);m=r.movie;if(!await pin(m))return;
const it={url:m.streamUrl,title:m.name,logoUrl:m.posterUrl,streamId:m.streamId,kind:'MOVIE'};
const d=detail(m.name,[m.year,m.genres,m.rating?'★'+m.rating:''].filter(Boolean).join(' · '),m.plot||'');d.append(B('Play',()=>play(it)),B('Native player',()=>{S.cur=it;nativePlay()}),B('Download',()=>post('download',{targetType:'MOVIE',targetId:m.streamId,title:m.name}).then(x=>say(x.ok?'Download queued':x.message||'Download failed'))),...ctl('MOVIE',m.streamId,m));
row(d,'Versions',(await get('movie-variants',{streamId:m.streamId})).variants,v=>v.name+(v.editionLabel?' · '+v.editionLabel:''),'',v=>play({url:v.streamUrl,title:v.name,logoUrl:v.posterUrl,streamId:v.streamId,kind:'MOVIE'}))}
async function openSeries(s){const r=await get('series-detail',{seriesId:s.seriesId});if(r.error)return say(r.error);s=r.series||s;if(!await pin(s))return;
const d=detail(s.name,[s.year,s.genres].filter(Boolean).join(' · '),s.plot||'');S.eps=[];d.append(...ctl('SERIES',s.seriesId,s));
row(d,'Versions',(await get('series-variants',{seriesId:s.seriesId})).variants,v=>v.name+(v.editionLabel?' · '+v.editionLabel:''),'',openSeries);
for(const[n,eps]of Object.entries(r.episodesBySeason||{})){d.append(E('h3','Season '+n));const ul=E('ul');d.append(ul);
for(const ep of eps){const i=S.eps.push({url:ep.streamUrl,title:s.name,subtitle:`S${ep.seasonNumber}E${ep.episodeNumber} ${ep.title||''}`,isSeries:true,kind:'EPISODE',seriesId:s.seriesId,seriesName:s.name,posterUrl:s.posterUrl,logoUrl:s.posterUrl,episodeId:ep.id,seasonNumber:ep.seasonNumber,episodeNumber:ep.episodeNumber,epTitle:ep.title})-1;
const li=E('li',S.eps[i].subtitle);li.append(B('Play',()=>playEp(i)),B('Download',()=>post('download',{targetType:'EPISODE',streamUrl:ep.streamUrl,title:ep.title,seriesTitle:s.name,seasonNumber:ep.seasonNumber,episodeNumber:ep.episodeNumber}).then(x=>say(x.ok?'Download queued':'Download failed'))));ul.append(li)}}}
function playEp(i){const e=S.eps[i];if(!e)return;S.epi=i;const n=S.eps[i+1];e.nextEpisodeLabel=n?n.subtitle:'';S.native?(S.cur=e,nativePlay()):play(e)}

$('#sq').onchange=async()=>{const r=await get('search',{q:$('#sq').value}),d=$('#sres');d.replaceChildren();
row(d,'Channels',r.channels,c=>c.name,'channel',c=>{S.live=r.channels;selectLive(r.channels.indexOf(c))});row(d,'Movies',r.movies,m=>m.name,'',openMovie);row(d,'Series',r.series,s=>s.name,'',openSeries);row(d,'Programs',r.programs,p=>hm(p.startAt)+' '+p.title,'',()=>{})};

// Chromium plays HLS and MP4 only: the probe's format picks the proxy route
function isHls(u){u=u.split('#')[0];const p=u.split('?')[0];return/\.m3u8?$/i.test(p)||/[?&](output|type)=m3u8/i.test(u)}
async function src(it,slot='web'){let u=it.url||'';if(it.hls&&!isHls(u))u=it.hls;if(u[0]=='/')return u;const f=(await get('player/probe',{url:u})).format;
return({hls:'/proxy/hls',remux:'/proxy/remux',mpegts:'/proxy/remux'}[f]||'/proxy/stream')+'?url='+encodeURIComponent(u)+'&slot='+slot}
async function play(it){if(G())return;S.cur=it;if(it.ch)post('control',{op:'recent_channel',targetId:it.streamId});$('#player').hidden=false;$('#ptitle').textContent=it.title+(it.subtitle?' — '+it.subtitle:'');
$('#pctl').replaceChildren(...it.ch?[...ctl('LIVE_CHANNEL',it.streamId,it.ch),B('Add to multiview',()=>mvAdd(it.streamId))]:[]);const u=await src(it);if(S.cur==it){V.src=u;V.play().catch(()=>{})}}
function nativePlay(){const c=S.cur;if(!c||G())return;V.pause();S.native=true;
post('native-player',{url:c.url,title:c.title,subtitle:c.subtitle||c.nowTitle||'',isLive:!!c.isLive,isSeries:!!c.isSeries,seasonNumber:c.seasonNumber||0,episodeNumber:c.episodeNumber||0,nextEpisodeLabel:c.nextEpisodeLabel||'',logoUrl:c.logoUrl||'',startMs:c.isLive?0:Math.floor(V.currentTime*1e3),nowTitle:c.nowTitle||'',nowTime:c.nowTime||'',nextTitle:c.nextTitle||'',nextTime:c.nextTime||'',aspectRatio:S.st?.settings?.aspectRatio||'',bufferProfile:S.st?.settings?.bufferProfile||'',sportEventTitle:c.sportTitle||'',sportChannels:S.sport.map((s,i)=>({index:i,name:s.name,subtitle:s.nowProgram?.title||'',isActive:s.streamId==c.streamId}))})}
function pclose(){stop(V);$('#player').hidden=true;S.cur=null}
$('#native').onclick=nativePlay;$('#pclose').onclick=pclose;

async function loadMv(){const r=await get('multiview');document.querySelectorAll('#mvs video').forEach(stop);$('#mvs').replaceChildren(...r.slots.map((c,i)=>{const d=E('div',c?c.name+' ':`Slot ${i+1}: empty`);if(!c)return d;
const v=E('video');v.muted=v.autoplay=v.controls=true;d.prepend(v);d.append(B('Clear',()=>mv({op:'clear',slotIndex:i})));pin(c).then(k=>k&&src(liveItem(c),'mv'+i)).then(u=>u&&(v.src=u));return d}))}
const mv=b=>post('multiview',b).then(loadMv);
async function mvAdd(streamId){const r=await get('multiview'),i=Math.max(0,r.slots.findIndex(x=>!x));await post('multiview',{op:'set',slotIndex:i,streamId});say('Added to multiview slot '+(i+1))}
$('#mvclr').onclick=()=>mv({op:'clear_all'});

async function loadDl(){const r=await get('my-downloads');$('#dls').replaceChildren(...r.items.map(it=>{const li=E('li',it.title+' — '+it.subtitle);
li.append(...it.isDownloading?[B('Cancel',()=>post('cancel-download',{id:it.id}).then(loadDl))]:[B('Play',()=>play({url:it.playUrl,title:it.title})),B('Native player',()=>{S.cur={url:it.playUrl,title:it.title};nativePlay()}),B('Delete',()=>post('delete-download',{relPath:it.relPath}).then(loadDl))]);return li}))}
$('#dlref').onclick=loadDl;

function renderAcct(){const st=S.st;if(!st)return;const a=st.activePlaylist;
$('#pls').replaceChildren(...st.playlists.map(p=>{const li=E('li',`${p.name} (${p.type}) ${p.channelCount||0} ch`+(a&&a.id==p.id?' ✓':''));
li.append(B('Use',()=>act('switch',p.id)),B('Sync',()=>act('sync',p.id)),B('Delete',()=>act('delete',p.id)));return li}));
const pr=st.pairing||{};$('#pair').replaceChildren([pr.code&&'Code: '+pr.code,pr.status,pr.challengeNumbers?.join(' '),st.pinStatusMessage,st.syncMessage].filter(Boolean).join(' · ')+' ',...pr.pairUrl?[A(pr.pairUrl)]:[]);
// this device shows its link key and, for each request another device made with it, the code to type there
$('#mykey').textContent=st.deviceLinkKey||'(add a playlist first)';
$('#links').replaceChildren(...(st.pendingLinkRequests||[]).map(r=>{const li=E('li',(r.targetDeviceName||'A device')+' asks to link; code to enter there: ');li.append(E('b',r.code),' ',B('Decline',()=>post('link-decline',{requestId:r.requestId}).then(poll)));return li}))}
async function act(action,playlistId){say('Working…');await post('playlist/action',{action,playlistId});S.cats={};say('');await poll()}
$('#addx').onsubmit=async e=>{e.preventDefault();say('Adding…');const r=await post('playlist/add-xtream',Object.fromEntries(new FormData(e.target)));say(r.ok?'Playlist added':r.error||'Failed');if(r.ok){e.target.reset();S.cats={};await poll();show('live')}};
$('#demo').onclick=async()=>{await post('demo');S.cats={};await poll();show('home')};
$('#pairnew').onclick=()=>post('pair/refresh').then(poll);
// the other device: its link key, then the code it shows
$('#linkf').onsubmit=async e=>{e.preventDefault();const r=await post('link-key',{key:e.target.key.value});$('#lmsg').textContent=r.message||'';S.lreq=r.requestId;$('#verf').hidden=!r.requestId;if(r.verified)poll()};
$('#verf').onsubmit=async e=>{e.preventDefault();const r=await post('link-verify',{requestId:S.lreq,code:e.target.code.value});$('#lmsg').textContent=r.message||'';if(r.verified){$('#verf').hidden=true;S.cats={};poll()}};

function renderSet(){const s=S.st?.settings||{},f=$('#setf');for(const k of['aspectRatio','bufferProfile','defaultStreamFormat','accentTheme'])if(s[k])f[k].value=s[k];$('#unhide').textContent=`Unhide all (${S.st?.hiddenCount||0})`}
$('#setf').onsubmit=async e=>{e.preventDefault();const r=await post('settings',Object.fromEntries(new FormData(e.target)));if(S.st)S.st.settings=r.settings;say('Saved')};
$('#pinf').onsubmit=async e=>{e.preventDefault();const r=await post('pin',Object.fromEntries(new FormData(e.target)));say(r.ok?'PIN changed':r.error)};
$('#unhide').onclick=async()=>{await post('control',{op:'unhide_all'});S.cats={};await poll();renderSet();say('Hidden items shown again')};

async function poll(){try{const st=await get('state'),pc=st.activePlaylist?.id!=S.st?.activePlaylist?.id,chg=st.revision!=S.rev||pc;S.st=st;S.rev=st.revision;
if(G())return gate();if($('nav').hidden){$('#gate').hidden=true;$('nav').hidden=false;return show(location.hash.slice(1))||show(st.activePlaylist?'home':'acct')}
if(chg){renderAcct();if(!$('#live').hidden)loadLive();if(pc&&!$('#home').hidden)loadHome()}}catch(e){}}

window.ZaldaRexApp={
openSelectedLiveFullscreen(){const c=S.live[S.sel];if(!c)return;S.cur=liveItem(c);nativePlay()},
async zapLiveChannel(d){const n=S.live.length;if(!n)return;const nat=S.native;await selectLive(((S.sel<0?0:S.sel)+d+n)%n);if(nat)nativePlay()},
stepSeriesEpisode(d){const i=S.epi+d;if(i>=0&&i<S.eps.length)playEp(i)}};
window.ZaldaRexPlayer={
onNativeEngineClosed(){S.native=false;if(S.cur&&!S.cur.isLive&&S.pos)V.currentTime=S.pos/1e3},
onNativeProgress(pos,dur){const c=S.cur;S.pos=pos;if(!c||!c.kind)return;post('watch-progress',{kind:c.kind,progressMs:pos,durationMs:dur,streamId:c.streamId,episodeId:c.episodeId,seriesId:c.seriesId,seriesName:c.seriesName,posterUrl:c.posterUrl,seasonNumber:c.seasonNumber,episodeNumber:c.episodeNumber,title:c.epTitle,streamUrl:c.url})},
applyPlayerSettingPatch(p){if(S.st)Object.assign(S.st.settings,p);renderSet()},
switchSportEventChannel(i){const c=S.sport[i];if(!c)return;const t=S.cur?.sportTitle;S.cur=Object.assign(liveItem(c),{sportTitle:t});nativePlay()}};

poll();setInterval(poll,5e3);
