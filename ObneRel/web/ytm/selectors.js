// Element selectors for the music.youtube.com player page, read by bridge.js.
// Each entry is a list tried in order: the first selector that matches wins. The site
// changes its markup without notice, so every item keeps a fallback or two.
// Entries marked "row" are looked up inside one ytmusic-player-queue-item.
(function () {
  'use strict';
  if (window.top !== window || location.hostname !== 'music.youtube.com') return;

  var BAR = 'ytmusic-player-bar ';

  window.__ROG_SEL = {
    // Media element and the html5 player that owns it (getVideoData, setVolume, ...).
    video: ['#movie_player video.html5-main-video', '#movie_player video', 'ytmusic-player video', 'video.html5-main-video', 'video'],
    player: ['#movie_player', 'ytmusic-player .html5-video-player', '.html5-video-player'],
    playerBar: ['ytmusic-player-bar'],

    // Now playing, in the bottom bar.
    title: [BAR + '.content-info-wrapper .title', BAR + 'yt-formatted-string.title', BAR + '.title'],
    byline: [BAR + '.content-info-wrapper .byline', BAR + '.byline-wrapper .byline', BAR + '.subtitle .byline', BAR + '.byline'],
    // Inside the byline: the album link ("browse/MPREb..."); artists are the text before the first " • ".
    albumLink: ['a[href*="browse/MPREb"]', 'a[href*="/browse/MPRE"]'],
    cover: [BAR + '.thumbnail-image-wrapper img.image', BAR + '.thumbnail-image-wrapper img', BAR + 'img.image',
            'ytmusic-player #song-image img#img', 'ytmusic-player #song-image img'],
    timeInfo: [BAR + '.time-info', '.time-info'],

    // Like / dislike: the renderer carries like-status="LIKE|DISLIKE|INDIFFERENT";
    // the buttons carry aria-pressed.
    likeRenderer: [BAR + '#like-button-renderer', BAR + 'ytmusic-like-button-renderer', '#like-button-renderer'],
    like: ['#button-shape-like button', 'tp-yt-paper-icon-button.like', '.like button', '.like'],
    dislike: ['#button-shape-dislike button', 'tp-yt-paper-icon-button.dislike', '.dislike button', '.dislike'],

    // Transport.
    playPause: [BAR + '#play-pause-button', '#play-pause-button'],
    next: [BAR + '.next-button', BAR + 'tp-yt-paper-icon-button.next-button', '.next-button'],
    prev: [BAR + '.previous-button', BAR + 'tp-yt-paper-icon-button.previous-button', '.previous-button'],
    // Repeat: the mode is read from the bar's repeat-mode attribute, else from the button's label.
    repeat: [BAR + 'tp-yt-paper-icon-button.repeat', BAR + '.repeat', BAR + '[aria-label*="epeat"]', '.repeat'],
    shuffle: [BAR + 'tp-yt-paper-icon-button.shuffle', BAR + '.shuffle', BAR + '[aria-label*="huffle"]', '.shuffle'],
    volumeSlider: [BAR + '#volume-slider', '#volume-slider'],

    // Up next. Rows under #counterpart-renderer are the hidden song/video twins of a row.
    queue: ['ytmusic-player-queue', '#queue', 'ytmusic-tab-renderer ytmusic-player-queue'],
    queueItem: ['ytmusic-player-queue-item'],
    queueTwin: '#counterpart-renderer',
    queueTitle: ['.song-title', 'yt-formatted-string.title', '.title'],       // row
    queueByline: ['.byline', '.secondary-flex-columns'],                       // row
    queueDuration: ['.duration', '.fixed-column'],                             // row
    queueThumb: ['.thumbnail img', 'yt-img-shadow img', 'img'],                // row
    queuePlay: ['ytmusic-play-button-renderer', '.song-info', '.left-items'],  // row

    // Ads: the player gets ad-showing / ad-interrupting while one plays.
    adShowing: ['#movie_player.ad-showing', '#movie_player.ad-interrupting', '.html5-video-player.ad-showing', '.ad-showing'],
    adSkip: ['.ytp-ad-skip-button-modern', '.ytp-skip-ad-button', '.ytp-ad-skip-button', '.ytp-ad-skip-button-slot button',
             'button.ytp-ad-skip-button-container', '.videoAdUiSkipButton'],

    // "Video paused. Continue watching?" / «Продолжить просмотр?»
    stillThereYes: ['ytmusic-you-there-renderer .buttons button', 'ytmusic-you-there-renderer yt-button-renderer button',
                    'ytmusic-you-there-renderer #button', 'ytmusic-you-there-renderer tp-yt-paper-button',
                    'ytmusic-you-there-renderer [role="button"]'],
    // Last resort: an open dialog whose text reads like the prompt, and its "Yes" button.
    stillThereDialog: ['tp-yt-paper-dialog', 'ytmusic-popup-container [role="dialog"]'],
    stillThereText: /continue watching|still (there|watching)|video paused|продолжить просмотр|вы (ещё|еще) (здесь|тут)|видео приостановлено/i,
    stillThereYesText: /^(yes|да|продолжить|continue)$/i
  };
})();
