/*
 * Holds a JavaScript snippet, as a C# string, that a host browser view can inject to turn a page
 * into a full-window display of its largest video. The script picks and isolates the video on a
 * repeating timer and, inside frames, posts a message upward so each enclosing page isolates the
 * iframe that holds it.
 */
namespace SeldaNex
{
    public static class WebVideoOnly
    {
        /// <summary>
        /// The window.__scIso flag makes repeated injection a no-op. Every 800 ms pickVideo chooses
        /// the video with the largest on-screen area among those with decoded frames (videoWidth
        /// above zero). Isolate hides every sibling along its ancestor chain except script, style
        /// and link tags, and strips transforms and positioning from ancestors so fixed positioning
        /// is relative to the viewport. It then stretches the element to 100vw by 100vh at the top
        /// z-index, and a paused video is told to play. The listener matches the sending frame by
        /// contentWindow and repeats the isolation one level up.
        /// </summary>
        public const string Script = @"
(function(){
  if (window.__scIso) return; window.__scIso = 1;
  var done = false;
  function pickVideo(){
    var best = null, ba = 0;
    var vs = document.querySelectorAll('video');
    for (var i = 0; i < vs.length; i++) {
      var v = vs[i]; var r = v.getBoundingClientRect(); var a = r.width * r.height;
      if (v.videoWidth > 0 && a > ba) { ba = a; best = v; }
    }
    return best;
  }
  function isolate(el){
    if (!document.getElementById('__scStyle')) {
      var st = document.createElement('style'); st.id = '__scStyle';
      st.textContent = 'html,body{background:#000!important;overflow:hidden!important;margin:0!important;padding:0!important}';
      document.documentElement.appendChild(st);
    }
    var n = el;
    while (n && n !== document.documentElement) {
      var p = n.parentElement; if (!p) break;
      for (var i = 0; i < p.children.length; i++) {
        var s = p.children[i];
        if (s !== n && s.tagName !== 'SCRIPT' && s.tagName !== 'STYLE' && s.tagName !== 'LINK') s.style.setProperty('display', 'none', 'important');
      }
      n = p;
    }
    n = el.parentElement;
    while (n && n !== document.documentElement) {
      ['transform','filter','perspective','contain','will-change'].forEach(function(k){ n.style.setProperty(k, 'none', 'important'); });
      n.style.setProperty('position', 'static', 'important');
      n.style.setProperty('overflow', 'visible', 'important');
      n.style.setProperty('margin', '0', 'important');
      n.style.setProperty('padding', '0', 'important');
      n = n.parentElement;
    }
    el.style.setProperty('position', 'fixed', 'important');
    el.style.setProperty('left', '0', 'important'); el.style.setProperty('top', '0', 'important');
    el.style.setProperty('width', '100vw', 'important'); el.style.setProperty('height', '100vh', 'important');
    el.style.setProperty('max-width', 'none', 'important'); el.style.setProperty('max-height', 'none', 'important');
    el.style.setProperty('object-fit', 'contain', 'important'); el.style.setProperty('background', '#000', 'important');
    el.style.setProperty('z-index', '2147483647', 'important'); el.style.setProperty('display', 'block', 'important');
    el.style.setProperty('border', '0', 'important');
  }
  function tick(){
    var v = pickVideo();
    if (v) {
      isolate(v);
      if (v.paused) { try { v.play(); } catch (e) {} }
      if (window.parent !== window) { try { window.parent.postMessage({ sc: 'video' }, '*'); } catch (e) {} }
    }
  }
  window.addEventListener('message', function(e){
    if (!e.data || e.data.sc !== 'video') return;
    var fr = document.querySelectorAll('iframe');
    for (var i = 0; i < fr.length; i++) {
      if (fr[i].contentWindow === e.source) {
        isolate(fr[i]);
        if (window.parent !== window) { try { window.parent.postMessage({ sc: 'video' }, '*'); } catch (x) {} }
        break;
      }
    }
  });
  setInterval(tick, 800);
})();
";
    }
}
