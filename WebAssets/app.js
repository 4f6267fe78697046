// ZaldaRex web UI: views over the local /api and /proxy routes
const $=s=>document.querySelector(s),V=$('#video');
const E=(t,x,c)=>{const e=document.createElement(t);if(x!=null)e.textContent=x;if(c)e.className=c;return e};
const B=(x,f)=>{const b=E('button',x);b.onclick=f;return b};
const A=u=>{const a=E('a',u);a.href=u;a.target='_blank';return a};
const get=(p,q)=>fetch('/api/'+p+(q?'?'+new URLSearchParams(q):'')).then(r=>r.json());
const post=(p,b)=>fetch('/api/'+p,{method:'POST',headers:{'Content-Type':'application/json'},body:JSON.stringify(b||{})}).then(r=>r.json());
const say=t=>$('#msg').textContent=t||'';
const S={st:null,rev:-1,live:[],sel:-1,cur:null,eps:[],epi:-1,sport:[],native:false,cats:{}};
const hm=s=>new Date(s*1e3).toTimeString().slice(0,5);
// the licence gate: no state read yet, an expired licence or a disabled account opens no view
const G=()=>!S.st||S.st.isTrialExpired||S.st.isAccountDisabled;

function show(v){if(G()||document.getElementById(v)?.tagName!='SECTION')return;document.querySelectorAll('section').forEach(s=>s.hidden=s.id!=v);({live:loadLive,movies:loadMovies,series:loadSeries,dl:loadDl,acct:renderAcct,set:renderSet})[v]?.();return 1}
document.querySelectorAll('nav button').forEach(b=>b.onclick=()=>show(b.dataset.v));onhashchange=()=>show(location.hash.slice(1));
function gate(){const st=S.st,g=$('#gate');$('nav').hidden=true;pclose();if(S.native){S.native=false;post('native-player',{op:'stop'})}document.querySelectorAll('section').forEach(s=>s.hidden=true);g.hidden=false;
g.replaceChildren(...st.isAccountDisabled?[E('p','This account is disabled. Contact support:'),A(st.disabledSupportUrl),' ',B('Recheck',()=>post('admin/recheck').then(poll))]:[E('p','Your trial or licence has ended. Activate ZaldaRex to go on:'),A(st.activateUrl)])}

function fillCats(sel,cats,k,f){if(S.cats[k])return;S.cats[k]=1;sel.replaceChildren(new Option('All','ALL'),...cats.map(c=>new Option(c.name,c.categoryId)));sel.onchange=f}
function list(ul,items,lab,cls,click){ul.replaceChildren(...items.map((it,i)=>{const li=E('li',lab(it),cls);li.onclick=()=>click(it,i);return li}))}

async function loadLive(){const r=await get('live',{catId:$('#livecat').value||'ALL',q:$('#liveq').value});fillCats($('#livecat'),r.categories,'live',loadLive);S.live=r.channels;
list($('#live-list'),S.live,c=>(c.num?c.num+'  ':'')+c.name+(c.nowProgram?' — '+c.nowProgram.title:''),'channel',(c,i)=>selectLive(i))}
function selectLive(i){const c=S.live[i];if(!c)return;S.sel=i;document.querySelectorAll('#live-list .channel').forEach((e,j)=>e.classList.toggle('on',j==i));play(liveItem(c));loadEpg(c)}
function liveItem(c){const n=c.nowProgram,x=c.nextProgram;return{streamId:c.streamId,url:c.streamUrl,hls:c.fallbackHlsUrl,title:c.name,isLive:true,logoUrl:c.logoUrl,nowTitle:n?.title||'',nowTime:n?hm(n.startAt)+'–'+hm(n.stopAt):'',nextTitle:x?.title||'',nextTime:x?hm(x.startAt):''}}
async function loadEpg(c){const r=await get('channel-epg',{streamId:c.streamId,epgId:c.epgChannelId||'',name:c.name,catName:c.categoryName||''});list($('#epg'),r.programs||[],p=>hm(p.startAt)+' '+p.title,'',()=>{})}
$('#liveq').oninput=()=>loadLive();

async function loadMovies(){const r=await get('movies',{catId:$('#movcat').value||'ALL',q:$('#movq').value});fillCats($('#movcat'),r.categories,'mov',loadMovies);list($('#movlist'),r.movies,m=>m.name,'',openMovie)}
async function loadSeries(){const r=await get('series',{catId:$('#sercat').value||'ALL',q:$('#serq').value});fillCats($('#sercat'),r.categories,'ser',loadSeries);list($('#serlist'),r.series,s=>s.name,'',openSeries)}
$('#movq').oninput=()=>loadMovies();$('#serq').oninput=()=>loadSeries();

function detail(t,sub,plot){const d=$('#detail');d.replaceChildren(E('h2',t),E('p',sub),E('p',plot));show('detail');return d}
async function openMovie(m){const r=await get('movie-detail',{streamId:m.streamId});if(r.error)return say(r.error);m=r.movie;
const it={url:m.streamUrl,title:m.name,logoUrl:m.posterUrl,streamId:m.streamId,kind:'MOVIE'};
detail(m.name,[m.year,m.genres,m.rating?'★'+m.rating:''].filter(Boolean).join(' · '),m.plot||'').append(B('Play',()=>play(it)),B('Native player',()=>{S.cur=it;nativePlay()}),B('Download',()=>post('download',{targetType:'MOVIE',targetId:m.streamId,title:m.name}).then(x=>say(x.ok?'Download queued':x.message||'Download failed'))))}
async function openSeries(s){const r=await get('series-detail',{seriesId:s.seriesId});if(r.error)return say(r.error);s=r.series||s;
const d=detail(s.name,[s.year,s.genres].filter(Boolean).join(' · '),s.plot||'');S.eps=[];
for(const[n,eps]of Object.entries(r.episodesBySeason||{})){d.append(E('h3','Season '+n));const ul=E('ul');d.append(ul);
for(const ep of eps){const i=S.eps.push({url:ep.streamUrl,title:s.name,subtitle:`S${ep.seasonNumber}E${ep.episodeNumber} ${ep.title||''}`,isSeries:true,kind:'EPISODE',seriesId:s.seriesId,seriesName:s.name,posterUrl:s.posterUrl,logoUrl:s.posterUrl,episodeId:ep.id,seasonNumber:ep.seasonNumber,episodeNumber:ep.episodeNumber,epTitle:ep.title})-1;
const li=E('li',S.eps[i].subtitle);li.append(B('Play',()=>playEp(i)),B('Download',()=>post('download',{targetType:'EPISODE',streamUrl:ep.streamUrl,title:ep.title,seriesTitle:s.name,seasonNumber:ep.seasonNumber,episodeNumber:ep.episodeNumber}).then(x=>say(x.ok?'Download queued':'Download failed'))));ul.append(li)}}}
function playEp(i){const e=S.eps[i];if(!e)return;S.epi=i;const n=S.eps[i+1];e.nextEpisodeLabel=n?n.subtitle:'';S.native?(S.cur=e,nativePlay()):play(e)}

$('#sq').onchange=async()=>{const r=await get('search',{q:$('#sq').value}),d=$('#sres');d.replaceChildren();
const sec=(t,a,lab,cls,f)=>{if(!a?.length)return;const ul=E('ul');d.append(E('h3',t),ul);list(ul,a,lab,cls,f)};
sec('Channels',r.channels,c=>c.name,'channel',c=>{S.live=r.channels;selectLive(r.channels.indexOf(c))});sec('Movies',r.movies,m=>m.name,'',openMovie);sec('Series',r.series,s=>s.name,'',openSeries);sec('Programs',r.programs,p=>hm(p.startAt)+' '+p.title,'',()=>{})};

// Chromium plays HLS and MP4 only: the probe's format picks the proxy route
function isHls(u){u=u.split('#')[0];const p=u.split('?')[0];return/\.m3u8?$/i.test(p)||/[?&](output|type)=m3u8/i.test(u)}
async function src(it,slot='web'){let u=it.url||'';if(it.hls&&!isHls(u))u=it.hls;if(u[0]=='/')return u;const f=(await get('player/probe',{url:u})).format;
return({hls:'/proxy/hls',remux:'/proxy/remux',mpegts:'/proxy/remux'}[f]||'/proxy/stream')+'?url='+encodeURIComponent(u)+'&slot='+slot}
async function play(it){if(G())return;S.cur=it;$('#player').hidden=false;$('#ptitle').textContent=it.title+(it.subtitle?' — '+it.subtitle:'');const u=await src(it);if(S.cur==it){V.src=u;V.play().catch(()=>{})}}
function nativePlay(){const c=S.cur;if(!c||G())return;V.pause();S.native=true;
post('native-player',{url:c.url,title:c.title,subtitle:c.subtitle||c.nowTitle||'',isLive:!!c.isLive,isSeries:!!c.isSeries,seasonNumber:c.seasonNumber||0,episodeNumber:c.episodeNumber||0,nextEpisodeLabel:c.nextEpisodeLabel||'',logoUrl:c.logoUrl||'',startMs:c.isLive?0:Math.floor(V.currentTime*1e3),nowTitle:c.nowTitle||'',nowTime:c.nowTime||'',nextTitle:c.nextTitle||'',nextTime:c.nextTime||'',aspectRatio:S.st?.settings?.aspectRatio||'',bufferProfile:S.st?.settings?.bufferProfile||'',sportEventTitle:c.sportTitle||'',sportChannels:S.sport.map((s,i)=>({index:i,name:s.name,subtitle:s.nowProgram?.title||'',isActive:s.streamId==c.streamId}))})}
function pclose(){V.removeAttribute('src');V.load();$('#player').hidden=true;S.cur=null}
$('#native').onclick=nativePlay;$('#pclose').onclick=pclose;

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
$('#demo').onclick=async()=>{await post('demo');S.cats={};await poll();show('live')};
$('#pairnew').onclick=()=>post('pair/refresh').then(poll);
// the other device: its link key, then the code it shows
$('#linkf').onsubmit=async e=>{e.preventDefault();const r=await post('link-key',{key:e.target.key.value});$('#lmsg').textContent=r.message||'';S.lreq=r.requestId;$('#verf').hidden=!r.requestId;if(r.verified)poll()};
$('#verf').onsubmit=async e=>{e.preventDefault();const r=await post('link-verify',{requestId:S.lreq,code:e.target.code.value});$('#lmsg').textContent=r.message||'';if(r.verified){$('#verf').hidden=true;S.cats={};poll()}};

function renderSet(){const s=S.st?.settings||{},f=$('#setf');for(const k of['aspectRatio','bufferProfile','defaultStreamFormat','accentTheme'])if(s[k])f[k].value=s[k]}
$('#setf').onsubmit=async e=>{e.preventDefault();const r=await post('settings',Object.fromEntries(new FormData(e.target)));if(S.st)S.st.settings=r.settings;say('Saved')};
$('#pinf').onsubmit=async e=>{e.preventDefault();const r=await post('pin',Object.fromEntries(new FormData(e.target)));say(r.ok?'PIN changed':r.error)};

async function poll(){try{const st=await get('state');const chg=st.revision!=S.rev||st.activePlaylist?.id!=S.st?.activePlaylist?.id;S.st=st;S.rev=st.revision;
if(G())return gate();if($('nav').hidden){$('#gate').hidden=true;$('nav').hidden=false;return show(location.hash.slice(1))||show(st.activePlaylist?'live':'acct')}
if(chg){renderAcct();if(!$('#live').hidden)loadLive()}}catch(e){}}

window.ZaldaRexApp={
openSelectedLiveFullscreen(){const c=S.live[S.sel];if(!c)return;S.cur=liveItem(c);nativePlay()},
zapLiveChannel(d){const n=S.live.length;if(!n)return;const nat=S.native;selectLive(((S.sel<0?0:S.sel)+d+n)%n);if(nat)nativePlay()},
stepSeriesEpisode(d){const i=S.epi+d;if(i>=0&&i<S.eps.length)playEp(i)}};
window.ZaldaRexPlayer={
onNativeEngineClosed(){S.native=false;if(S.cur&&!S.cur.isLive&&S.pos)V.currentTime=S.pos/1e3},
onNativeProgress(pos,dur){const c=S.cur;S.pos=pos;if(!c||!c.kind)return;post('watch-progress',{kind:c.kind,progressMs:pos,durationMs:dur,streamId:c.streamId,episodeId:c.episodeId,seriesId:c.seriesId,seriesName:c.seriesName,posterUrl:c.posterUrl,seasonNumber:c.seasonNumber,episodeNumber:c.episodeNumber,title:c.epTitle,streamUrl:c.url})},
applyPlayerSettingPatch(p){if(S.st)Object.assign(S.st.settings,p);renderSet()},
switchSportEventChannel(i){const c=S.sport[i];if(!c)return;const t=S.cur?.sportTitle;S.cur=Object.assign(liveItem(c),{sportTitle:t});nativePlay()}};

poll();setInterval(poll,5e3);
