var Xy={ab:function(a){a.reverse()},cd:function(a,b){a.splice(0,b)},ef:function(a,b){var c=a[0];a[0]=a[b%a.length];a[b%a.length]=c}};
function decode(a){a=a.split("");Xy.ab(a);Xy.cd(a,2);Xy.ef(a,3);return a.join("")};
